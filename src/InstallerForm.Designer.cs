internal sealed partial class InstallerForm
{
    private static readonly System.Drawing.Color Background = System.Drawing.Color.FromArgb(20, 24, 36);
    private static readonly System.Drawing.Color PanelColor = System.Drawing.Color.FromArgb(32, 38, 54);
    private static readonly System.Drawing.Color FieldColor = System.Drawing.Color.FromArgb(46, 54, 74);
    private static readonly System.Drawing.Color TextColor = System.Drawing.Color.FromArgb(247, 246, 249);
    private static readonly System.Drawing.Color Muted = System.Drawing.Color.FromArgb(195, 204, 224);
    private static readonly System.Drawing.Color Accent = System.Drawing.Color.FromArgb(255, 200, 65);
    private static readonly System.Drawing.Color Good = System.Drawing.Color.FromArgb(142, 232, 189);
    private static readonly System.Drawing.Color Error = System.Drawing.Color.FromArgb(255, 166, 162);

    public InstallerForm()
    {
        Text = "Dexter Stardust | Tradução PT-BR";
        ClientSize = new System.Drawing.Size(656, 376);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Background;
        ForeColor = TextColor;
        Font = new System.Drawing.Font("Segoe UI", 10F);

        AddLabel(this, "Dexter Stardust", 28, 18, 600, 46, 28F, TextColor, true);
        AddLabel(this, "Instalador da tradução em português do Brasil", 30, 70, 598, 24, 11F, Muted);

        var panel = new System.Windows.Forms.Panel { Location = new System.Drawing.Point(28, 114), Size = new System.Drawing.Size(600, 151), BackColor = PanelColor };
        Controls.Add(panel);

        AddLabel(panel, "Pasta do jogo", 16, 10, 560, 25, 10F, TextColor, true);
        var fieldPanel = new System.Windows.Forms.Panel { Location = new System.Drawing.Point(16, 43), Size = new System.Drawing.Size(440, 35), BackColor = FieldColor };
        panel.Controls.Add(fieldPanel);
        pathBox = new System.Windows.Forms.TextBox { Location = new System.Drawing.Point(9, 7), Size = new System.Drawing.Size(422, 23), BackColor = FieldColor, ForeColor = TextColor, AccessibleName = "Pasta do jogo", BorderStyle = System.Windows.Forms.BorderStyle.None };
        fieldPanel.Controls.Add(pathBox);
        browse = MakeButton(panel, "Procurar…", 464, 43, 120, 35, false);
        statusTitle = AddLabel(panel, "Localizando o jogo…", 16, 86, 568, 21, 10F, TextColor, true);
        statusDetails = AddLabel(panel, "Você também pode selecionar o executável do jogo.", 16, 109, 568, 37, 9F, Muted);

        restore = MakeButton(this, "Restaurar original", 245, 286, 175, 42, false);
        apply = MakeButton(this, "Aplicar tradução", 432, 286, 196, 42, true);
        restore.Enabled = apply.Enabled = false;
        AddLabel(this, "Windows • Build 11398052", 30, 341, 500, 22, 9F, Muted);

        browse.Click += async delegate { await Browse(); };
        apply.Click += async delegate { await RunOperation(false); };
        restore.Click += async delegate { await RunOperation(true); };
        pathBox.TextChanged += delegate { pathVersion++; apply.Enabled = restore.Enabled = false; pathTimer.Stop(); if (!operating) pathTimer.Start(); };
        pathTimer.Tick += async delegate { await CheckPath(); };
        pathBox.KeyDown += async (_, e) => { if (e.KeyCode == System.Windows.Forms.Keys.Return) { e.SuppressKeyPress = true; await CheckPath(); } };
        Shown += async delegate
        {
            int version = pathVersion;
            string found = null;
            try { found = await System.Threading.Tasks.Task.Run(() => Game.Locate()); } catch { }
            if (IsDisposed || version != pathVersion) return;
            if (found != null) await SetFolder(found); else ShowPathHint();
        };
    }

    private static System.Windows.Forms.Label AddLabel(System.Windows.Forms.Control parent, string text, int x, int y, int width, int height, float size, System.Drawing.Color color, bool bold = false)
    {
        var label = new System.Windows.Forms.Label
        {
            Text = text,
            Location = new System.Drawing.Point(x, y),
            Size = new System.Drawing.Size(width, height),
            ForeColor = color,
            Font = new System.Drawing.Font("Segoe UI", size, bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular)
        };
        parent.Controls.Add(label);
        return label;
    }

    private sealed class InstallerButton : System.Windows.Forms.Button
    {
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            if (Enabled)
            {
                base.OnPaint(e);
                return;
            }
            e.Graphics.Clear(PanelColor);
            System.Windows.Forms.TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, System.Drawing.Color.FromArgb(148, 159, 182), System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.VerticalCenter);
        }
    }

    private static System.Windows.Forms.Button MakeButton(System.Windows.Forms.Control parent, string text, int x, int y, int width, int height, bool primary)
    {
        var button = new InstallerButton
        {
            Text = text,
            Location = new System.Drawing.Point(x, y),
            Size = new System.Drawing.Size(width, height),
            BackColor = primary ? Accent : FieldColor,
            ForeColor = primary ? Background : TextColor,
            UseVisualStyleBackColor = false,
            FlatStyle = System.Windows.Forms.FlatStyle.Flat,
            Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold),
            Cursor = System.Windows.Forms.Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        parent.Controls.Add(button);
        return button;
    }
}
