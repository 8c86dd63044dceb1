/*
 * Finds a game install and switches its asset file between the original and a translated version,
 * checking every file by SHA-256 before and after. Main starts the Windows Forms installer window.
 * Game.Locate gathers candidate folders from the program's own folder, Steam libraries, GOG
 * folders and Downloads, and returns the first that holds both the executable and the asset file.
 * Patch.Apply takes a per-file named mutex, makes sure no copy of the game from that folder is
 * running, and classifies the asset through Inspect. It then builds the new file in a temporary
 * file, verifies its hash and swaps it in with File.Replace, saving the original as a backup on
 * first install.
 */
using System;
using System.Windows.Forms;

internal static class Program {
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on its UI thread for dialogs and the
    /// clipboard.
    /// </summary>
    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InstallerForm());
    }
}

internal static class Game {
    public const string ExeName = "Dexter Stardust.exe";
    public const string AssetPath = "Dexter Stardust_Data\\resources.assets";

    public static string Locate() {
        // The program's own folder comes first, and the loop near the end returns the first match
        // in list order, so an installer placed inside the game folder wins.
        var candidates = new System.Collections.Generic.List<string> { AppDomain.CurrentDomain.BaseDirectory };
        string steam = RegistryValue(Microsoft.Win32.Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath");
        if (String.IsNullOrEmpty(steam)) steam = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
        var libraries = new System.Collections.Generic.List<string> { steam };
        string vdf = System.IO.Path.Combine(steam, @"steamapps\libraryfolders.vdf");
        // Library paths in this file are written with doubled backslashes, so D:\\Games becomes
        // D:\Games. Read failures are swallowed and only the default library is kept.
        if (System.IO.File.Exists(vdf)) TrySearch(delegate {
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(System.IO.File.ReadAllText(vdf), "\"path\"\\s*\"([^\"]+)\""))
                libraries.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
        });
        // Each library is scanned under its own TrySearch, so one unreadable library does not stop
        // the rest.
        foreach (string library in libraries) TrySearch(delegate {
            string steamapps = System.IO.Path.Combine(library, "steamapps");
            string common = System.IO.Path.Combine(steamapps, "common");
            string manifest = System.IO.Path.Combine(steamapps, "appmanifest_1647390.acf");
            if (System.IO.File.Exists(manifest)) {
                var m = System.Text.RegularExpressions.Regex.Match(System.IO.File.ReadAllText(manifest), "\"installdir\"\\s*\"([^\"]+)\"");
                // An installdir value is only used when it is a bare folder name with no
                // separators, so the candidate stays directly under common.
                if (m.Success && System.IO.Path.GetFileName(m.Groups[1].Value) == m.Groups[1].Value)
                    candidates.Add(System.IO.Path.Combine(common, m.Groups[1].Value));
            }
            // Matching folders under common are added even without a manifest.
            AddFolders(candidates, common, false);
        });
        AddFolders(candidates, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "GOG Galaxy\\Games"), false);
        AddFolders(candidates, System.IO.Path.Combine(System.IO.Path.GetPathRoot(Environment.SystemDirectory), "GOG Games"), false);
        string downloads = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // nested is true here, so matching folders and their matching subfolders are added. The
        // recursive call passes false, so this stops one level down.
        AddFolders(candidates, downloads, true);
        // Duplicates do no harm; the first folder with both files wins, and null means no
        // candidate matched.
        foreach (string c in candidates)
            if (System.IO.File.Exists(System.IO.Path.Combine(c, ExeName)) && System.IO.File.Exists(System.IO.Path.Combine(c, AssetPath)))
                return System.IO.Path.GetFullPath(c);
        return null;
    }

    static string RegistryValue(Microsoft.Win32.RegistryKey hive, string key, string name) {
        string value = null;
        // A missing key or a value that is not a string leaves the result null.
        TrySearch(delegate { using (Microsoft.Win32.RegistryKey k = hive.OpenSubKey(key)) if (k != null) value = k.GetValue(name) as string; });
        return value;
    }

    static void AddFolders(System.Collections.Generic.List<string> candidates, string root, bool nested) {
        // A missing root adds nothing and is not an error.
        if (!System.IO.Directory.Exists(root)) return;
        TrySearch(delegate {
            foreach (string d in System.IO.Directory.EnumerateDirectories(root, "Dexter*")) {
                candidates.Add(d);
                if (nested) AddFolders(candidates, d, false);
            }
        });
    }

    // Profile folders can be access-protected; ignore those and continue with scans.
    static void TrySearch(Action search) {
        try { search(); }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (System.Security.SecurityException) { }
    }

    /// <summary>
    /// Throws when a process with the game's executable name runs from this folder. A process whose
    /// path cannot be read is treated as a possible match.
    /// </summary>
    public static void EnsureClosed(string folder) {
        string expected = System.IO.Path.Combine(folder, ExeName);
        foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(ExeName))) {
            using (process) {
                // InvalidOperationException means the process has exited, so it is skipped.
                // continue still disposes it through the using block.
                string path; try { path = process.MainModule.FileName; }
                catch (InvalidOperationException) { continue; }
                catch (System.ComponentModel.Win32Exception) { path = null; }
                if (path == null || String.Equals(path, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Feche o Dexter Stardust e tente novamente.");
            }
        }
    }
}

internal static class Patch {
    /// <summary>
    /// Uppercase hex SHA-256 values of the untouched and translated asset files, in the same form
    /// Hex produces.
    /// </summary>
    internal const string Original = "7A7626B332A06C4F3761D2115CE184AFDC194A5D6A13D041084C5C1CEFE5BA8A";
    internal const string Translated = "FEB977C3BA52611DF3F710716777F0FFF3E32D3D991BDD42F7C6607BF5476674";
    const string BackupExtension = ".ptbr-backup";
    /// <summary>
    /// Used only in error messages.
    /// </summary>
    const string PatchedBuild = "11398052";

    internal static PatchState Inspect(string folder) {
        return Inspect(folder, out _);
    }

    /// <summary>
    /// The checks run in order: both files must exist, the hash must be known, any backup must hash
    /// to Original, and any non-original file needs a backup. A file matching a Previous hash with
    /// a valid backup yields Update.
    /// </summary>
    static PatchState Inspect(string folder, out string current) {
        string file = System.IO.Path.Combine(folder, Game.AssetPath), backup = file + BackupExtension;
        if (!System.IO.File.Exists(System.IO.Path.Combine(folder, Game.ExeName)) || !System.IO.File.Exists(file))
            throw new InvalidOperationException("Selecione a pasta que contém Dexter Stardust.exe e os dados do jogo.");
        current = Hash(file);
        if (current != Original && current != Translated && !Previous.Contains(current))
            throw new InvalidOperationException("Esta build não é compatível com o patch (" + PatchedBuild + "). O arquivo do jogo não foi alterado.");
        if (System.IO.File.Exists(backup) && Hash(backup) != Original)
            throw new InvalidOperationException("O backup existente está inválido. A instalação precisa do arquivo original da build " + PatchedBuild + ".");
        if (current != Original && !System.IO.File.Exists(backup))
            throw new InvalidOperationException("A pasta já tem uma tradução, mas o backup original está ausente.");
        if (current == Translated) return PatchState.Installed;
        if (current == Original) return PatchState.Ready;
        return PatchState.Update;
    }

    internal static void Apply(string folder, bool restore) {
        folder = System.IO.Path.GetFullPath(folder);
        string file = System.IO.Path.Combine(folder, Game.AssetPath), backup = file + BackupExtension;
        // The path is upper-cased before hashing, so spellings that differ only in case share one
        // mutex. Local\ limits it to the current session.
        string mutexName = "Local\\DexterPTBR-" + HashBytes(System.Text.Encoding.UTF8.GetBytes(file.ToUpperInvariant()));
        using (System.Threading.Mutex mutex = new System.Threading.Mutex(false, mutexName)) {
            bool owned;
            // A zero timeout fails at once instead of waiting. An abandoned mutex means the
            // earlier holder died, and ownership passes to this thread.
            try { owned = mutex.WaitOne(0); }
            catch (System.Threading.AbandonedMutexException) { owned = true; }
            if (!owned) throw new InvalidOperationException("Já existe outra operação de tradução nessa pasta.");
            try {
                Game.EnsureClosed(folder);
                string current; PatchState state = Inspect(folder, out current);
                // Restoring an original file or installing over the current translation changes
                // nothing; the finally block still releases the mutex.
                if ((restore && state == PatchState.Ready) || (!restore && state == PatchState.Installed)) return;
                // The temporary file sits beside the asset, because File.Replace works within one
                // volume.
                string temp = file + ".ptbr-" + Guid.NewGuid().ToString("N") + ".tmp";
                try {
                    if (restore) System.IO.File.Copy(backup, temp);
                    else WritePatched(current == Original ? file : backup, temp);
                    if (Hash(temp) != (restore ? Original : Translated)) throw new System.IO.InvalidDataException("O arquivo gerado falhou na verificação de integridade.");
                    // Catches the asset changing between Inspect and now.
                    if (Hash(file) != current) throw new InvalidOperationException("O arquivo do jogo mudou durante a operação. Tente novamente.");
                    // Checked again just before the swap to narrow the window in which the game
                    // could start.
                    Game.EnsureClosed(folder);
                    // A backup name is passed only when none exists, so the first install
                    // preserves the original and later installs or restores keep it.
                    System.IO.File.Replace(temp, file, System.IO.File.Exists(backup) ? null : backup);
                } finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
            } finally { mutex.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// The patch format is an 8-byte magic value, two 32-byte hashes and a record count, followed
    /// by records. Each record holds three little-endian Int32 values (target, length, replacement
    /// length) and then the replacement bytes. Bytes between records are copied from the original.
    /// </summary>
    static void WritePatched(string original, string destination) {
        byte[] data = System.IO.File.ReadAllBytes(original);
        if (HashBytes(data) != Original) throw new System.IO.InvalidDataException("Falha ao validar o arquivo original.");
        using (System.IO.Stream compressed = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("DexterPatch.gz"))
        using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(compressed, System.IO.Compression.CompressionMode.Decompress))
        using (System.IO.BinaryReader reader = new System.IO.BinaryReader(gzip))
        using (System.IO.FileStream output = new System.IO.FileStream(destination, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) {
            // ReadBytes returns fewer bytes at the end of the stream, so a truncated header fails
            // these comparisons.
            if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(8)) != "DSTPTBR1" || Hex(reader.ReadBytes(32)) != Original || Hex(reader.ReadBytes(32)) != Translated)
                throw new System.IO.InvalidDataException("O patch incluído no instalador está inválido.");
            uint count = reader.ReadUInt32(); int offset = 0;
            if (count > 50000) throw new System.IO.InvalidDataException("O patch contém dados inválidos.");
            for (uint i = 0; i < count; i++) {
                int target = reader.ReadInt32(), length = reader.ReadInt32(), replacementLength = reader.ReadInt32();
                // Records must be ascending and non-overlapping. For example, at offset 0 with
                // target 10, length 4 and a 6-byte replacement, data[0..10) is written, then the 6
                // bytes, and offset becomes 14. A target equal to data.Length appends.
                if (target < offset || target > data.Length || length < 0 || length > data.Length - target || replacementLength < 0 || replacementLength > 0x2000000) throw new System.IO.InvalidDataException("O patch contém dados inválidos.");
                output.Write(data, offset, target - offset);
                byte[] replacement = reader.ReadBytes(replacementLength);
                if (replacement.Length != replacementLength) throw new System.IO.EndOfStreamException("O patch está incompleto.");
                output.Write(replacement, 0, replacement.Length);
                offset = target + length;
            }
            // Any byte after the last record rejects the patch.
            if (gzip.ReadByte() != -1) throw new System.IO.InvalidDataException("O patch contém dados extras.");
            // Copies the tail after the last replaced range, or the whole file when count is zero.
            output.Write(data, offset, data.Length - offset);
            // Flush(true) pushes the bytes to disk before the hash check and the replace.
            output.Flush(true);
        }
    }

    static string Hash(string path) { using (System.IO.FileStream s = System.IO.File.OpenRead(path)) using (var sha = System.Security.Cryptography.SHA256.Create()) return Hex(sha.ComputeHash(s)); }
    static string HashBytes(byte[] data) { using (var sha = System.Security.Cryptography.SHA256.Create()) return Hex(sha.ComputeHash(data)); }
    static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", ""); }

    /// <summary>
    /// Hashes of earlier translated files. A match sends Inspect down the Update path.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> Previous = new System.Collections.Generic.HashSet<string> {
        "BDF3E9E1AEB2B6430EE28ACD425CEE7AF4103531A5E070BF8EFE9D8E6E59F2F3",
        "8320AE9FA026B531F9D4DD1F991E112A32C427FBB44EB7D7B548F68886C49C5E",
        "E939468BFA3E1CEF39C1B9695DECED1899E46915654127A4AFFDCE1AA704EED3"
    };
}
