/*
 * Runs a Windows Forms installer that checks a typed or chosen game folder, shows whether the
 * patch can be applied, updated or restored, and runs inspection and patching on worker threads.
 * Typing restarts a 350 ms timer, while Enter and Browse check at once. Each check bumps
 * pathVersion so that a stale result is dropped. While an apply or restore runs, operating blocks
 * checks, path edits and closing the form.
 */
using System;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using IO = System.IO;
using Tasking = System.Threading.Tasks;

internal sealed partial class InstallerForm : Forms.Form
{
    private readonly Forms.TextBox pathBox;
    private readonly Forms.Label statusTitle;
    private readonly Forms.Label statusDetails;
    private readonly Forms.Button browse;
    private readonly Forms.Button apply;
    private readonly Forms.Button restore;
    private readonly Forms.Timer pathTimer = new Forms.Timer { Interval = 350 };
    /// <summary>
    /// Incremented by every text change and every check. An async check keeps the value it took and
    /// updates the UI only if the value still matches, so a later edit wins over an earlier slow
    /// inspection.
    /// </summary>
    private int pathVersion;
    /// <summary>
    /// Set from the start of RunOperation until its finally block. While it is true, CheckPath
    /// returns at once and closing the form is refused.
    /// </summary>
    private bool operating;

    protected override void OnFormClosing(Forms.FormClosingEventArgs e)
    {
        // Refusing to close while Patch.Apply runs on a worker keeps the controls alive until the
        // operation's finally block has run.
        if (operating) e.Cancel = true;
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) pathTimer.Dispose();
        base.Dispose(disposing);
    }

    private async Tasking.Task Browse()
    {
        using (var dialog = new Forms.OpenFileDialog())
        {
            dialog.Title = "Selecione Dexter Stardust.exe";
            dialog.Filter = "Dexter Stardust (Dexter Stardust.exe)|Dexter Stardust.exe|Executáveis (*.exe)|*.exe";
            dialog.CheckFileExists = true;
            if (IO.Directory.Exists(pathBox.Text)) dialog.InitialDirectory = pathBox.Text;
            if (dialog.ShowDialog(this) == Forms.DialogResult.OK) await SetFolder(IO.Path.GetDirectoryName(dialog.FileName));
        }
    }

    private async Tasking.Task SetFolder(string folder)
    {
        pathBox.Text = folder;
        // Setting Text fires TextChanged, which restarts the timer, but CheckPath stops the timer
        // again, so only one inspection runs.
        pathBox.Select(pathBox.TextLength, 0);
        await CheckPath();
    }

    private async Tasking.Task CheckPath()
    {
        pathTimer.Stop();
        if (operating) return;

        // The counter is incremented before it is captured, so any inspection started earlier sees
        // a mismatch when it finishes.
        int version = ++pathVersion;
        apply.Enabled = restore.Enabled = false;
        string path = pathBox.Text.Trim().Trim('"');
        // Because quotes are trimmed too, input made only of quotes or spaces gets the hint
        // instead of an inspection.
        if (path.Length == 0) { ShowPathHint(); return; }
        Status("Verificando os arquivos…", "Conferindo a build e o backup da tradução.", Muted);

        try
        {
            var folder = NormalizeFolder(path);
            var state = await Tasking.Task.Run(() => Patch.Inspect(folder));
            if (!IsDisposed && version == pathVersion) ShowState(state);
        }
        catch (ArgumentException)
        {
            // GetFullPath rejects malformed paths with these exceptions, so the user sees the hint
            // rather than an error message.
            if (!IsDisposed && version == pathVersion) ShowPathHint();
        }
        catch (NotSupportedException)
        {
            if (!IsDisposed && version == pathVersion) ShowPathHint();
        }
        catch (Exception error)
        {
            if (!IsDisposed && version == pathVersion) ShowError(error);
        }
    }

    private static string NormalizeFolder(string input)
    {
        // A path whose last segment equals Game.ExeName, ignoring case, is reduced to its parent
        // folder after variables are expanded and the path is made absolute. A folder path is
        // returned as is.
        var path = IO.Path.GetFullPath(Environment.ExpandEnvironmentVariables(input.Trim().Trim('"')));
        return string.Equals(IO.Path.GetFileName(path), Game.ExeName, StringComparison.OrdinalIgnoreCase)
            ? IO.Path.GetDirectoryName(path)
            : path;
    }

    private void ShowPathHint()
    {
        Status("Selecione o jogo", "Digite ou cole a pasta do jogo, ou use Procurar para escolher Dexter Stardust.exe.", Muted);
    }

    private async Tasking.Task RunOperation(bool removing)
    {
        // Any edit disables both buttons until a check of the new text succeeds, so this text is
        // the one that was last inspected.
        var folder = NormalizeFolder(pathBox.Text);
        operating = true;
        pathBox.ReadOnly = true;
        browse.Enabled = apply.Enabled = restore.Enabled = false;
        Status(removing ? "Restaurando o original…" : "Aplicando a tradução…", "Aguarde a verificação e a gravação do arquivo do jogo.", Muted);

        Exception error = null;
        // The exception is captured rather than left to propagate, so the UI still shows a result
        // and the finally block re-enables input.
        try { await Tasking.Task.Run(() => Patch.Apply(folder, removing)); }
        catch (Exception exception) { error = exception; }

        try
        {
            if (error == null)
            {
                // On success the state is known without re-inspecting: restoring leaves Ready and
                // applying leaves Installed. For a restore, the status text is then replaced.
                ShowState(removing ? PatchState.Ready : PatchState.Installed);
                if (removing) Status("Arquivo original restaurado", "Para instalar novamente, use Aplicar tradução.", Good);
            }
            else
            {
                // After a failure the files are inspected again to set the buttons. If that also
                // fails, both actions stay disabled. The original error is shown either way.
                try { ShowState(await Tasking.Task.Run(() => Patch.Inspect(folder))); }
                catch { apply.Enabled = restore.Enabled = false; }
                ShowError(error);
            }
        }
        finally
        {
            operating = false;
            pathBox.ReadOnly = false;
            browse.Enabled = true;
        }
    }

    private void ShowState(PatchState state)
    {
        // Apply is offered for Ready and Update, and restore for Installed and Update.
        apply.Enabled = state != PatchState.Installed;
        apply.Text = state == PatchState.Update ? "Atualizar tradução" : "Aplicar tradução";
        restore.Enabled = state != PatchState.Ready;
        if (state == PatchState.Installed) Status("Tradução instalada", "No jogo, selecione Português (Brasil) em Opções → Idioma.", Good);
        else if (state == PatchState.Update) Status("Atualização disponível", "O instalador pode atualizar a tradução e reutilizar o backup.", Good);
        else Status("Build compatível", "A aplicação da tradução cria um backup do arquivo original.", Good);
    }

    private void ShowError(Exception error)
    {
        string message = error.Message;
        // InvalidDataException derives from IOException but is excluded, so it keeps its own
        // Message instead of the generic access text.
        if (error is UnauthorizedAccessException)
            message = "A pasta está protegida. Abra este instalador como administrador e tente novamente.";
        else if (error is IO.IOException && !(error is IO.InvalidDataException))
            message = "Falha ao acessar os arquivos. Feche o jogo e verifique o acesso à pasta.";
        Status("Não foi possível continuar", message, Error);
    }

    private void Status(string title, string details, Drawing.Color color)
    {
        statusTitle.Text = title;
        statusTitle.ForeColor = color;
        statusDetails.Text = details;
    }
}
