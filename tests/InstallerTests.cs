/*
 * Tests the installer's path check and patch step against game folders built by a shell script in
 * fresh temporary directories. Each test creates its folder in the constructor and removes it in
 * Dispose. The path-check tests drive the form's private members through reflection. The patch
 * tests call Patch.Apply directly and then confirm that the game data was left as created.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// A new GUID for each test class instance keeps repeated or parallel tests from sharing a
    /// folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "dexter-" + Guid.NewGuid().ToString("N"));
    private string Data => Path.Combine(folder, "Dexter Stardust_Data", "resources.assets");

    public InstallerTests() { Directory.CreateDirectory(folder); }

    /// <summary>
    /// The recursive delete also removes anything the script or the installer wrote into the
    /// folder.
    /// </summary>
    public void Dispose() { Directory.Delete(folder, true); }

    [Fact]
    public async Task CheckPathAsksForTheGameFolder()
    {
        Assert.Equal("Selecione o jogo", (await Check(""))[0]);
        var status = await Check(folder);
        Assert.Equal("Não foi possível continuar", status[0]);
        Assert.StartsWith("Selecione a pasta que contém", status[1]);
    }

    [Fact]
    public async Task CheckPathTakesTheQuotedExeAsItsFolder()
    {
        MakeGame(folder);
        // Reaching the build check rather than the folder prompt shows that the quotes were
        // stripped and the executable's folder was used.
        var status = await Check("\"" + Path.Combine(folder, Game.ExeName) + "\"");
        Assert.Equal("Não foi possível continuar", status[0]);
        Assert.StartsWith("Esta build não é compatível", status[1]);
    }

    [Fact]
    public void ApplyIsRefusedOnlyWhileThisFoldersGameRuns()
    {
        MakeGame(folder);
        string other = folder + "-other";
        MakeGame(other);
        // The game is started from this folder so that Apply can see it running, and
        // UseShellExecute false starts the file directly.
        using (var game = Process.Start(new ProcessStartInfo(Path.Combine(folder, Game.ExeName), "600") { UseShellExecute = false }))
        {
            try
            {
                var error = Assert.Throws<InvalidOperationException>(() => Patch.Apply(folder, false));
                Assert.Equal("Feche o Dexter Stardust e tente novamente.", error.Message);
                // The same game running from another folder does not block this one.
                error = Assert.Throws<InvalidOperationException>(() => Patch.Apply(other, false));
                Assert.StartsWith("Esta build não é compatível", error.Message);
            }
            finally { game.Kill(); game.WaitForExit(); Directory.Delete(other, true); }
        }
        AssertUntouched();
    }

    [Fact]
    public void RestoreIsRefusedOnAnotherBuild()
    {
        MakeGame(folder);
        var error = Assert.Throws<InvalidOperationException>(() => Patch.Apply(folder, true));
        Assert.StartsWith("Esta build não é compatível", error.Message);
        AssertUntouched();
    }

    private void AssertUntouched()
    {
        // Refused calls must leave the data file with its original text and with no second file
        // beside it.
        Assert.Equal("stand-in game data\n", File.ReadAllText(Data));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Data)));
    }

    private static void MakeGame(string target)
    {
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "make-game.sh");
        using (var process = Process.Start(new ProcessStartInfo("sh", "\"" + script + "\" \"" + target + "\"") { UseShellExecute = false }))
            process.WaitForExit();
    }

    // Runs the check as the path box's Enter key and typing timer do, and returns the status lines.
    private static async Task<string[]> Check(string text)
    {
        // Without this, creating the form would install a WinForms context, and the awaited
        // continuation would wait for a message loop that the test never runs.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        using (var form = new InstallerForm())
        {
            Field<TextBox>(form, "pathBox").Text = text;
            await (Task)typeof(InstallerForm).GetMethod("CheckPath", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            return new[] { Field<Label>(form, "statusTitle").Text, Field<Label>(form, "statusDetails").Text };
        }
    }

    private static T Field<T>(object owner, string name)
    {
        // A wrong field name makes GetField return null, so the test fails with a
        // NullReferenceException.
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }
}
