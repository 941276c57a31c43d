/*
 * Installs or upgrades a launcher from a zip embedded in this assembly, either without a window,
 * during an upgrade with an optional progress window, or through the interactive SetupWindow. Main
 * parses the arguments and picks the path. Install unpacks the zip into a staging folder next to
 * the destination and checks it. It then swaps the staging folder in, keeping a backup that can be
 * restored, and moves shortcuts over to the new exe. When the folder is being renamed, it also
 * removes the legacy folder. Every step appends to one shared trace buffer, which WriteLog saves
 * after the log line. Shortcuts are read and written through the WScript.Shell COM object using
 * late binding.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Setup
{
    internal const string ExeName = "L2AgentLauncher.exe";
    internal const string LegacyExeName = "L2UnmoLauncher.exe";
    internal const string FolderName = "L2AgentLauncher";
    internal const string LegacyFolderName = "L2UnmoLauncher";
    internal const string DisplayName = "L2 Agent Launcher";
    internal const string LegacyDisplayName = "L2 Unmo Launcher";
    /// <summary>
    /// File name of the JSON marker that RemoveLegacyFolder writes into the new folder when the old
    /// folder cannot be deleted yet.
    /// </summary>
    internal const string CleanupMarker = "legacy-cleanup.json";

    /// <summary>
    /// Shared by the UI thread and the upgrade worker thread, so every read and append takes a lock
    /// on it; WriteLog copies it to the log file.
    /// </summary>
    private static readonly StringBuilder trace = new StringBuilder();

    internal static void Trace(string line)
    {
        lock (trace) { trace.AppendLine(line); }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        string target = null, log = null;
        bool quiet = false, shortcuts = true, upgrade = false, relaunch = false;
        int waitPid = 0;
        // Option names are compared in lowercase and unknown arguments are ignored. An option that
        // takes a value only consumes the next argument if one exists, so a trailing "--target"
        // with nothing after it is skipped. A --wait-pid value that does not parse leaves waitPid
        // at 0, which means no wait.
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i].ToLowerInvariant();
            if (arg == "--quiet" || arg == "/silent" || arg == "--silent") quiet = true;
            else if (arg == "--no-shortcuts") shortcuts = false;
            else if (arg == "--upgrade" || arg == "/upgrade") upgrade = true;
            else if (arg == "--relaunch") relaunch = true;
            else if (arg == "--target" && i + 1 < args.Length) target = args[++i];
            else if (arg == "--log" && i + 1 < args.Length) log = args[++i];
            else if (arg == "--wait-pid" && i + 1 < args.Length) int.TryParse(args[++i], out waitPid);
        }
        // Upgrades always get a log, by default in a fixed file under the temp folder that each
        // run overwrites.
        if (log == null && upgrade)
        {
            log = Path.Combine(Path.GetTempPath(), "L2AgentLauncherUpdate", "upgrade-log.txt");
        }
        if (upgrade)
        {
            // Visual styles are only set when a window will be shown; a quiet upgrade never
            // creates any Form.
            if (!quiet) { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
            return RunUpgrade(target, waitPid, relaunch, quiet, log);
        }
        if (quiet)
        {
            try
            {
                // A quiet fresh install has no folder picker, so it cannot run without an explicit
                // target.
                if (string.IsNullOrWhiteSpace(target)) throw new Exception("Especifica --target para una instalación sin interfaz.");
                string installed = Install(target, shortcuts, false, null);
                // Exit code 0 with "OK" and the install path, or exit code 1 with "ERROR" and the
                // message. The caller reads the result from the exit code and the log, because no
                // window is shown.
                WriteLog(log, "OK\n" + installed);
                return 0;
            }
            catch (Exception ex)
            {
                WriteLog(log, "ERROR\n" + ex.Message);
                return 1;
            }
        }
        // Without --quiet or --upgrade the interactive window runs, and the exit code is always 0.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupWindow());
        return 0;
    }

    private static void WriteLog(string log, string text)
    {
        // Logging is off when no --log was given and this is not an upgrade.
        if (log == null) return;
        string tail;
        lock (trace) { tail = trace.ToString(); }
        try
        {
            // The log overwrites any earlier file: a sortable timestamp first, then the result
            // text, then the whole trace. Any I/O failure is ignored, so logging never changes the
            // exit code.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(log)));
            File.WriteAllText(log, DateTime.Now.ToString("s") + "\n" + text + "\n" + tail);
        }
        catch { }
    }

    /// <summary>
    /// The upgrade runs on a worker thread while this thread runs the window's message loop. The
    /// worker calls window.Finish in its finally block, which ends Application.Run. The captured
    /// locals failure, source and installed are read only after Join, so the worker's writes are
    /// complete by then.
    /// </summary>
    private static int RunUpgrade(string target, int waitPid, bool relaunch, bool quiet, string log)
    {
        Exception failure = null;
        string source = null, installed = null;
        UpgradeWindow window = quiet ? null : new UpgradeWindow();
        var worker = new Thread(() =>
        {
            try
            {
                // A relative target is rejected, because the folder must not depend on the working
                // directory the old launcher passed down.
                if (string.IsNullOrWhiteSpace(target) || !Path.IsPathRooted(target))
                    throw new Exception("Falta la carpeta del launcher (--target).");
                source = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
                // The old launcher must exit before its folder can be moved. WaitForExit throws if
                // the process is still running after 60 s, and that becomes the upgrade failure.
                if (waitPid > 0) WaitForExit(waitPid, 60000);
                // The upgrade flag makes Install require an existing pure launcher folder and skip
                // shortcut creation unless the folder is being renamed. Status text reaches the
                // window only when one exists.
                installed = Install(source, false, true, window == null ? null : new Action<string>(window.SetStatus));
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                if (window != null) window.Finish();
            }
        });
        // STA is set because this thread creates the WScript.Shell COM objects used for shortcuts.
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        // In quiet mode there is no message loop, so the thread goes straight to Join.
        if (window != null) Application.Run(window);
        worker.Join();

        // When Install moved the launcher to a new sibling folder, the old folder is added as
        // "migrated-from"; an in-place upgrade logs only the path.
        WriteLog(log, failure == null
            ? "OK upgrade\n" + installed + (SamePath(installed, source) ? "" : "\nmigrated-from " + source)
            : "ERROR upgrade\n" + failure.Message);
        if (failure != null && !quiet)
        {
            MessageBox.Show("No se pudo actualizar L2 Agent Launcher.\n\n" + failure.Message + "\n\nSe conserva la versión anterior.",
                DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
        if (relaunch)
        {
            // After success the new exe is started. After a failure the previous launcher is
            // started again, found under either exe name. Nothing starts if the target was never
            // resolved or the exe is gone.
            string launcher = failure == null ? Path.Combine(installed, ExeName)
                : (source == null ? null : LauncherExe(source));
            try
            {
                if (launcher != null && File.Exists(launcher))
                {
                    Process.Start(new ProcessStartInfo(launcher) { WorkingDirectory = Path.GetDirectoryName(launcher), UseShellExecute = true });
                }
            }
            catch { }
        }
        return failure == null ? 0 : 1;
    }

    private static void WaitForExit(int pid, int timeoutMs)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which is
            // treated as already exited.
            using (var process = Process.GetProcessById(pid))
            {
                if (!process.WaitForExit(timeoutMs)) throw new Exception("El launcher no se cerró a tiempo. Ciérralo y vuelve a intentarlo.");
            }
        }
        catch (ArgumentException) { /* already exited */ }
        // The short pause runs after every non-throwing outcome, before any folder move is
        // attempted.
        Thread.Sleep(800);
    }

    internal static bool SamePath(string a, string b)
    {
        // Only trailing separators and letter case are ignored, so "C:\A\" equals "c:\a". A null
        // on either side is never equal, even null against null.
        if (a == null || b == null) return false;
        return string.Equals(a.TrimEnd(Path.DirectorySeparatorChar), b.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    internal static string LauncherExe(string dir)
    {
        // The current exe name wins over the legacy one; null means neither exists.
        string exe = Path.Combine(dir, ExeName);
        if (File.Exists(exe)) return exe;
        exe = Path.Combine(dir, LegacyExeName);
        return File.Exists(exe) ? exe : null;
    }

    internal static bool IsLauncherFolder(string dir)
    {
        try
        {
            // A folder counts as a launcher only if it has one of the exe names and
            // resources\app.asar; any I/O error means false.
            return Directory.Exists(dir)
                && LauncherExe(dir) != null
                && File.Exists(Path.Combine(dir, "resources", "app.asar"));
        }
        catch { return false; }
    }

    /// <summary>
    /// Only the subfolders every launcher build has; a real l2.exe in the folder
    /// marks it as customized.
    /// </summary>
    internal static bool IsPureLauncherFolder(string dir)
    {
        try
        {
            // Any subfolder other than locales, resources and swiftshader marks the folder as not
            // pure. Extra top-level files are allowed, except l2.exe. A missing folder throws
            // inside the try block and gives false.
            foreach (string sub in Directory.GetDirectories(dir))
            {
                string name = Path.GetFileName(sub).ToLowerInvariant();
                if (name != "locales" && name != "resources" && name != "swiftshader") return false;
            }
            return !File.Exists(Path.Combine(dir, "l2.exe"));
        }
        catch { return false; }
    }

    private static bool IsEmptyDir(string dir)
    {
        // A missing folder is not empty; callers test existence separately.
        return Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0;
    }

    /// <summary>
    /// Old L2UnmoLauncher folder → new L2AgentLauncher sibling. A missing or EMPTY
    /// sibling is used; a sibling with anything else keeps the in-place update so
    /// customizations survive.
    /// </summary>
    internal static string UpgradeDestination(string source)
    {
        // Only a folder named exactly L2UnmoLauncher (in any case) moves. For example,
        // C:\Games\L2UnmoLauncher targets C:\Games\L2AgentLauncher; every other name updates in
        // place.
        if (!string.Equals(Path.GetFileName(source), LegacyFolderName, StringComparison.OrdinalIgnoreCase)) return source;
        string sibling = Path.Combine(Path.GetDirectoryName(source), FolderName);
        if (File.Exists(sibling)) { Trace("sibling-is-file " + sibling + " -> in place"); return source; }
        if (!Directory.Exists(sibling) || IsEmptyDir(sibling)) return sibling;
        // A fully installed launcher from a previous upgrade run may already own it.
        if (IsLauncherFolder(sibling) && IsPureLauncherFolder(sibling)) { Trace("sibling-launcher-replaced " + sibling); return sibling; }
        Trace("sibling-occupied " + sibling + " -> in place");
        return source;
    }

    /// <summary>Directory.Move with retry: AV/the old process can hold files right after exit.</summary>
    private static void MoveWithRetry(string from, string to, int timeoutMs)
    {
        // After each failed IOException or UnauthorizedAccessException the deadline is checked and
        // the call sleeps 500 ms before trying again. At least one attempt always runs, and the
        // total time can pass the timeout by one attempt. Any other exception type is not caught
        // and escapes at once.
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            try
            {
                Directory.Move(from, to);
                return;
            }
            catch (IOException)
            {
                if (DateTime.UtcNow > deadline) throw new Exception("Hay archivos del launcher en uso. Cierra L2 Agent Launcher y vuelve a intentarlo.");
            }
            catch (UnauthorizedAccessException)
            {
                if (DateTime.UtcNow > deadline) throw new Exception("Sin permiso para reemplazar la carpeta del launcher o hay archivos en uso.");
            }
            Thread.Sleep(500);
        }
    }

    private static string Tag(string kind)
    {
        // For example, Tag("stage") appended to C:\G\L2AgentLauncher gives
        // C:\G\L2AgentLauncher.l2agent-stage- followed by 32 hex digits. CleanupOldFolders and the
        // finally block in Install recognise leftovers by this prefix.
        return ".l2agent-" + kind + "-" + Guid.NewGuid().ToString("N");
    }

    internal static string Install(string selected, bool shortcuts, bool upgrade, Action<string> report)
    {
        if (string.IsNullOrWhiteSpace(selected) || !Path.IsPathRooted(selected))
            throw new Exception("Selecciona una ruta absoluta.");
        string source = Path.GetFullPath(selected).TrimEnd(Path.DirectorySeparatorChar);

        // Any file or subfolder makes a folder populated; a missing folder is not populated.
        bool populated = Directory.Exists(source) && Directory.GetFileSystemEntries(source).Length > 0;
        string destination = source;
        if (upgrade)
        {
            // An upgrade refuses folders that are not launcher installs or that hold extra
            // content, so a replace cannot discard user data.
            if (!IsLauncherFolder(source))
                throw new Exception("La carpeta no contiene una instalación del launcher: " + source);
            if (!IsPureLauncherFolder(source))
                throw new Exception("La carpeta del launcher contiene archivos que no son del launcher: " + source + ". Instala la versión nueva en una carpeta vacía.");
            destination = UpgradeDestination(source);
        }
        else if (populated)
        {
            // A fresh install only goes into a missing or empty folder.
            throw new Exception("La carpeta seleccionada contiene archivos existentes. Elige una carpeta vacía para evitar sobrescribirlos.");
        }
        // Renaming is true only when UpgradeDestination picked a different sibling; in every other
        // case the folder keeps its path.
        bool renaming = upgrade && !SamePath(source, destination);
        Trace((renaming ? "migrate " : upgrade ? "upgrade-in-place " : "install ") + source + (renaming ? " -> " + destination : ""));

        string parent = Path.GetDirectoryName(destination);
        // A path with no parent directory, such as a drive root, is rejected, because the staging
        // and backup folders must sit beside the destination.
        if (string.IsNullOrEmpty(parent)) throw new Exception("Selecciona una subcarpeta para el launcher.");
        Directory.CreateDirectory(parent);
        // Stage and backup folders left by an interrupted earlier run are removed first, at both
        // the new and the old location.
        CleanupOldFolders(destination);
        if (renaming) CleanupOldFolders(source);

        // Staging beside the destination keeps it in the same parent, so the later Directory.Move
        // is a rename within one volume.
        string stagingRoot = destination + Tag("stage");
        string backup = null;
        Directory.CreateDirectory(stagingRoot);
        try
        {
            if (report != null) report("Preparando archivos…");
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("LauncherPayload.zip"))
            {
                if (payload == null) throw new Exception("El instalador no contiene el paquete del launcher.");
                using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
                {
                    string root = Path.GetFullPath(stagingRoot) + Path.DirectorySeparatorChar;
                    // The running total uses each entry's uncompressed Length, and the package is
                    // rejected once it passes 1 GiB.
                    long total = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        total += entry.Length;
                        if (total > 1024L*1024*1024) throw new Exception("El paquete supera el tamaño permitido.");
                        string destinationPath = Path.GetFullPath(Path.Combine(stagingRoot, entry.FullName));
                        // Each entry's full path must stay under the staging root plus a
                        // separator, so names containing ".." that lead outside are rejected.
                        if (!destinationPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("El paquete contiene una ruta inválida.");
                        // Entries with an empty Name are directory entries and only create a
                        // folder.
                        if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(destinationPath); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                        using (Stream input = entry.Open())
                        using (FileStream output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write)) input.CopyTo(output);
                    }
                }
            }
            // The unpacked tree must be a launcher folder under the new exe name specifically, not
            // only the legacy one.
            if (!IsLauncherFolder(stagingRoot) || !File.Exists(Path.Combine(stagingRoot, ExeName)))
                throw new Exception("El paquete del launcher está incompleto.");

            if (report != null) report(renaming ? "Moviendo el launcher a la carpeta L2AgentLauncher…" : "Reemplazando la versión anterior…");
            if (renaming)
            {
                // Target is a sibling folder that may already exist (possibly empty).
                if (Directory.Exists(destination))
                {
                    // UpgradeDestination only returns a sibling that is empty or a pure launcher.
                    // An empty one is deleted, and a launcher is moved aside as a backup.
                    if (IsEmptyDir(destination)) Directory.Delete(destination);
                    else backup = destination + Tag("old");
                }
                if (backup != null) MoveWithRetry(destination, backup, 60000);
                try
                {
                    // If placing the new copy fails, the displaced sibling is moved back and the
                    // error is rethrown; the finally block then deletes only the staging folder.
                    MoveWithRetry(stagingRoot, destination, 30000);
                }
                catch
                {
                    // If placing the new copy fails, the displaced sibling is moved back. Clearing
                    // backup first keeps the finally block from deleting it, restored or not.
                    if (backup != null) { string displaced = backup; backup = null; MoveWithRetry(displaced, destination, 60000); }
                    throw;
                }
            }
            else if (upgrade || populated)
            {
                // In-place update: keep the old tree until the new copy is confirmed.
                backup = destination + Tag("old");
                // The old tree is renamed to a backup before the new one moves in. If the second
                // move fails, the backup is moved back, so the previous version stays in place.
                MoveWithRetry(destination, backup, 60000);
                try { MoveWithRetry(stagingRoot, destination, 30000); }
                catch { string displaced = backup; backup = null; MoveWithRetry(displaced, destination, 60000); throw; }
            }
            else
            {
                // Only a missing or empty folder reaches here, so the non-recursive Delete cannot
                // remove content.
                if (Directory.Exists(destination)) Directory.Delete(destination);
                Directory.Move(stagingRoot, destination);
            }
            Trace("placed " + destination);

            if (report != null) report("Actualizando accesos directos…");
            // From here on the new files are in place; later shortcut and cleanup steps do not
            // undo the move.
            string newExe = Path.Combine(destination, ExeName);
            // Retarget EVERY shortcut (even user-modified ones) from the old folder/exe,
            // then recreate/move the canonical ones. Non-shortcut content is untouched.
            string[] oldExes = renaming
                ? new string[] { Path.Combine(source, LegacyExeName), Path.Combine(source, ExeName) }
                : new string[] { Path.Combine(source, LegacyExeName) };
            // When renaming, the old folder's current-name exe is also treated as old. In place,
            // that path stays valid and only the legacy exe name is retargeted. The old folder's
            // parent is scanned as well.
            MigrateShortcuts(oldExes, newExe, destination, Path.GetDirectoryName(source));
            // Canonical shortcuts are written for a fresh install that asks for them, and for
            // every rename. An in-place upgrade with renaming false skips this block.
            if (shortcuts || renaming)
            {
                try
                {
                    Shell shell = Shell.Current();
                    // The third argument is true only for a fresh install, so a fresh install
                    // fails on a foreign shortcut, while an upgrade keeps it and only traces it.
                    ReplaceShortcut(Path.Combine(shell.Desktop, DisplayName + ".lnk"), destination, !upgrade);
                    string startDir = Path.Combine(shell.Programs, DisplayName);
                    Directory.CreateDirectory(startDir);
                    ReplaceShortcut(Path.Combine(startDir, DisplayName + ".lnk"), destination, !upgrade);
                }
                catch (Exception ex)
                {
                    // During an upgrade a shortcut failure is only traced, because the new files
                    // are already placed.
                    if (!upgrade) throw;
                    Trace("shortcut-create-failed " + ex.Message);
                }
            }

            // The old folder goes last, after every shortcut pointing into it has been moved to
            // the new exe.
            if (renaming) RemoveLegacyFolder(source, destination, report);
        }
        finally
        {
            string stagePath = Path.GetFullPath(stagingRoot);
            // After a successful move the staging folder no longer exists. This name check limits
            // the recursive delete to a folder that has the stage tag.
            if (Path.GetFileName(stagePath).StartsWith(Path.GetFileName(destination) + ".l2agent-stage-", StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(stagePath))
            {
                try { Directory.Delete(stagePath, true); } catch { }
            }
            // Backup is non-null only when the swap succeeded, so the replaced version is deleted.
            // Rollback paths set it to null first.
            if (backup != null)
            {
                try { Directory.Delete(backup, true); } catch { }
            }
        }
        return destination;
    }

    /// <summary>
    /// The old folder is removed. If a running process still locks the folder, a
    /// cleanup marker is left in the new folder for the next start.
    /// </summary>
    private static void RemoveLegacyFolder(string source, string target, Action<string> report)
    {
        if (report != null) report("Eliminando la carpeta anterior…");
        string path = source;
        try
        {
            // Renaming first means that if the recursive delete then fails, the leftover has a
            // tagged name instead of a half-deleted L2UnmoLauncher folder. path follows whichever
            // name currently exists.
            string backup = source + Tag("old");
            MoveWithRetry(source, backup, 15000);
            path = backup;
            Directory.Delete(backup, true);
            Trace("legacy-removed " + source);
            return;
        }
        catch (Exception ex) { Trace("legacy-locked " + path + " (" + ex.Message + ")"); }

        try
        {
            // Backslashes and quotes are escaped by hand, so C:\G\X is stored as "C:\\G\\X" in a
            // one-element "paths" array. The file is written as UTF-8 without a BOM.
            string json = "{\"paths\":[\"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"]}";
            File.WriteAllText(Path.Combine(target, CleanupMarker), json, new UTF8Encoding(false));
            Trace("legacy-cleanup-scheduled " + path);
        }
        catch (Exception ex) { Trace("legacy-cleanup-marker-failed " + ex.Message); }
    }

    private static void CleanupOldFolders(string target)
    {
        try
        {
            string parent = Path.GetDirectoryName(target);
            string name = Path.GetFileName(target);
            if (!Directory.Exists(parent)) return;
            // The glob patterns narrow the listing first. The prefix check then only removes old
            // and stage leftovers of this exact folder name, from either naming scheme. For
            // example, for C:\G\L2AgentLauncher it removes C:\G\L2AgentLauncher.l2agent-old-abc
            // but leaves C:\G\L2AgentLauncher.l2agent-notes.
            foreach (string pattern in new[] { name + ".unmo-*", name + ".l2agent-*" })
                foreach (string directory in Directory.GetDirectories(parent, pattern))
                {
                    string folder = Path.GetFileName(directory);
                    foreach (string kind in new[] { ".unmo-old-", ".unmo-stage-", ".l2agent-old-", ".l2agent-stage-" })
                    {
                        if (!folder.StartsWith(name + kind, StringComparison.OrdinalIgnoreCase)) continue;
                        // A folder that is still locked is skipped silently; a later run tries
                        // again.
                        try { Directory.Delete(directory, true); } catch { }
                        break;
                    }
                }
        }
        catch { }
    }

    private static object NewShell(out Type type)
    {
        // The ProgID lookup finds the COM class that both shortcut readers and writers drive
        // through InvokeMember.
        type = Type.GetType("WScript.Shell") ?? Type.GetTypeFromProgID("WScript.Shell");
        return Activator.CreateInstance(type);
    }

    internal static string ShortcutTarget(string filename)
    {
        Type type;
        object shell = NewShell(out type);
        object link = null;
        try
        {
            // CreateShortcut on an existing .lnk loads it, so TargetPath returns its current
            // target. The finally block releases both COM objects even when reading fails.
            link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { filename });
            return (string)link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null);
        }
        finally
        {
            if (link != null && Marshal.IsComObject(link)) Marshal.ReleaseComObject(link);
            if (Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
        }
    }

    private static bool PointsToAny(string lnk, string[] exes)
    {
        try
        {
            string target = ShortcutTarget(lnk);
            if (string.IsNullOrEmpty(target)) return false;
            // The target is made absolute and compared with each exe, ignoring case. An unreadable
            // shortcut counts as not matching instead of throwing.
            string full = Path.GetFullPath(target);
            foreach (string exe in exes)
                if (string.Equals(full, exe, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        catch { return false; }
    }

    private static IEnumerable<string> Links(string dir, int depth)
    {
        var links = new List<string>();
        try
        {
            if (!Directory.Exists(dir)) return links;
            // Depth 0 reads only this folder. Depth 2 also reads subfolders and their subfolders.
            // An unreadable folder ends that branch but keeps the links already found.
            links.AddRange(Directory.GetFiles(dir, "*.lnk"));
            if (depth > 0)
                foreach (string sub in Directory.GetDirectories(dir))
                    links.AddRange(Links(sub, depth - 1));
        }
        catch { }
        return links;
    }

    /// <summary>
    /// Any shortcut aimed at the old install is repointed at the new exe (user edits
    /// such as custom arguments, icon or run-minimized survive). Old-brand shortcuts
    /// (incl. a pre-existing L2 Unmo Launcher.lnk) are renamed/moved and refreshed
    /// instead of duplicated or left behind; a pre-existing foreign L2 Agent Launcher
    /// shortcut is never overwritten.
    /// </summary>
    internal static void MigrateShortcuts(string[] oldExes, string newExe, string newDir, string extraDir)
    {
        Shell shell = Shell.Current();
        // oldAndNew adds the new exe to the old ones, so a canonical shortcut already aimed at the
        // new install counts as ours and can be overwritten.
        var oldAndNew = new string[oldExes.Length + 1];
        oldExes.CopyTo(oldAndNew, 0);
        oldAndNew[oldExes.Length] = newExe;
        var candidates = new List<string>();
        candidates.AddRange(Links(shell.Desktop, 0));
        // The Start menu Programs tree is read two levels deep; the desktop, the taskbar pins,
        // Quick Launch and the old folder's parent are read one level deep.
        candidates.AddRange(Links(shell.Programs, 2));
        candidates.AddRange(Links(shell.TaskBar, 0));
        candidates.AddRange(Links(shell.QuickLaunch, 0));
        if (!string.IsNullOrEmpty(extraDir)) candidates.AddRange(Links(extraDir, 0));
        foreach (string lnk in candidates)
        {
            try
            {
                // Only shortcuts that still point at an old exe are touched.
                if (!File.Exists(lnk) || !PointsToAny(lnk, oldExes)) continue;
                // Pinned taskbar shortcuts keep their file name and are only retargeted below.
                bool pinned = lnk.StartsWith(shell.TaskBar + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                if (!pinned && string.Equals(Path.GetFileNameWithoutExtension(lnk), LegacyDisplayName, StringComparison.OrdinalIgnoreCase))
                {
                    string oldDir = Path.GetDirectoryName(lnk);
                    bool legacyFolder = string.Equals(Path.GetFileName(oldDir), LegacyDisplayName, StringComparison.OrdinalIgnoreCase);
                    // A legacy shortcut inside a "L2 Unmo Launcher" Start menu folder moves to a
                    // "L2 Agent Launcher" folder beside it; otherwise it is renamed where it is.
                    string targetDir = legacyFolder ? Path.Combine(Path.GetDirectoryName(oldDir), DisplayName) : oldDir;
                    string renamed = Path.Combine(targetDir, DisplayName + ".lnk");
                    if (File.Exists(renamed) && !PointsToAny(renamed, oldAndNew)) { /* foreign existing: keep the legacy one and retarget it below */ }
                    else
                    {
                        Directory.CreateDirectory(targetDir);
                        WriteShortcut(renamed, newExe, newDir, null);
                        File.Delete(lnk);
                        // The legacy Start menu folder is deleted only when nothing else is left
                        // in it.
                        if (legacyFolder && IsEmptyDir(oldDir)) Directory.Delete(oldDir);
                        Trace("shortcut-renamed " + lnk + " -> " + renamed);
                        continue;
                    }
                }
                // Retargeting rewrites the shortcut in place, and oldExes lets WriteShortcut keep
                // a custom icon.
                WriteShortcut(lnk, newExe, newDir, oldExes);
                Trace("shortcut-retargeted " + lnk);
            }
            catch (Exception ex) { Trace("shortcut-failed " + lnk + " (" + ex.Message + ")"); }
        }
    }

    private static void WriteShortcut(string filename, string exe, string dir, string[] oldExes)
    {
        Type type;
        object shell = NewShell(out type);
        object link = null;
        try
        {
            link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { filename });
            Type linkType = link.GetType();
            linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe });
            linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { dir });
            string location = null;
            // Reading the current icon is allowed to fail; the location then stays null.
            try { location = (string)linkType.InvokeMember("IconLocation", BindingFlags.GetProperty, null, link, null); } catch { }
            bool ownIcon = false;
            if (oldExes != null && !string.IsNullOrEmpty(location))
                foreach (string old in oldExes)
                    if (location.StartsWith(old, StringComparison.OrdinalIgnoreCase)) ownIcon = true;
            // With no oldExes the icon is always set to the new exe. With oldExes it is replaced
            // only when it pointed into an old exe, so custom icons survive retargeting.
            if (oldExes == null || ownIcon)
                linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { exe + ",0" });
            linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { DisplayName });
            // Save writes the .lnk file, creating or overwriting it.
            linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, new object[0]);
        }
        finally
        {
            if (link != null && Marshal.IsComObject(link)) Marshal.ReleaseComObject(link);
            if (Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
        }
    }

    private static void ReplaceShortcut(string filename, string target, bool failIfForeign)
    {
        string exe = Path.Combine(target, ExeName);
        // An existing shortcut that points somewhere other than this install's exe counts as
        // foreign and is never overwritten.
        if (File.Exists(filename) && !PointsToAny(filename, new[] { exe }))
        {
            if (failIfForeign) throw new Exception("El launcher se instaló, pero ya existe este acceso directo: " + filename + ". Puedes abrirlo desde su carpeta.");
            Trace("shortcut-foreign-kept " + filename);
            return;
        }
        // A folder creation error is ignored here; if the folder really is missing, Save then
        // fails.
        try { Directory.CreateDirectory(Path.GetDirectoryName(filename)); } catch { }
        WriteShortcut(filename, exe, target, null);
    }

    internal static string DetectExisting()
    {
        try
        {
            Shell shell = Shell.Current();
            // Current-name shortcuts are checked before legacy ones, and desktop shortcuts before
            // Start menu ones. The first one whose target folder is a launcher folder wins.
            string[] links = new string[] {
                Path.Combine(shell.Desktop, DisplayName + ".lnk"),
                Path.Combine(shell.Desktop, LegacyDisplayName + ".lnk"),
                Path.Combine(shell.Programs, DisplayName, DisplayName + ".lnk"),
                Path.Combine(shell.Programs, LegacyDisplayName, LegacyDisplayName + ".lnk")
            };
            foreach (string item in links)
            {
                try
                {
                    if (!File.Exists(item)) continue;
                    string target = ShortcutTarget(item);
                    if (string.IsNullOrEmpty(target)) continue;
                    string live = Path.GetDirectoryName(Path.GetFullPath(target));
                    // The folder of the shortcut's target is returned, so an install anywhere on
                    // disk is found through its shortcut.
                    if (IsLauncherFolder(live)) return live;
                }
                catch { }
            }
            // If no shortcut matched, the default per-user folders are tried, the current name
            // before the legacy name. null means nothing was found.
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (string candidate in new[] {
                Path.Combine(localApp, FolderName),
                Path.Combine(localApp, LegacyFolderName)
            })
            {
                if (IsLauncherFolder(candidate)) return candidate;
            }
        }
        catch { }
        return null;
    }

    internal sealed class Shell
    {
        internal string Desktop, Programs, TaskBar, QuickLaunch;

        internal static Shell Current()
        {
            // A rooted path in this environment variable puts all four shortcut folders under one
            // test root, so shortcut migration can run without touching the real user profile.
            string test = Environment.GetEnvironmentVariable("L2AGENT_SETUP_TEST_SHELL");
            if (!string.IsNullOrEmpty(test) && Path.IsPathRooted(test))
            {
                return new Shell {
                    Desktop = Path.Combine(test, "Desktop"),
                    Programs = Path.Combine(test, "Programs"),
                    TaskBar = Path.Combine(test, "TaskBar"),
                    QuickLaunch = Path.Combine(test, "QuickLaunch")
                };
            }
            // Quick Launch and the pinned taskbar shortcuts are read from the per-user Internet
            // Explorer Quick Launch folder under roaming AppData.
            string quick = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Internet Explorer", "Quick Launch");
            return new Shell {
                Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"),
                TaskBar = Path.Combine(quick, "User Pinned", "TaskBar"),
                QuickLaunch = quick
            };
        }
    }
}

/// <summary>
/// Palette: Ink background with gold and cyan accents.
/// </summary>
internal static class Palette
{
    internal static readonly System.Drawing.Color Ink = System.Drawing.Color.FromArgb(20, 16, 25);
    internal static readonly System.Drawing.Color Gold = System.Drawing.Color.FromArgb(224, 184, 92);
    internal static readonly System.Drawing.Color Cyan = System.Drawing.Color.FromArgb(127, 243, 255);

    internal static System.Drawing.Image Logo()
    {
        try
        {
            // The icon is read from this assembly's file; any failure gives null, so callers must
            // handle a missing logo.
            return System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location).ToBitmap();
        }
        catch { return null; }
    }
}

/// <summary>Small blocking window while the old instance closes and files are moved.</summary>
internal sealed class UpgradeWindow : Form
{
    private readonly Label status;
    /// <summary>
    /// Finish can run before the window handle exists. BeginInvoke is skipped in that case, and
    /// this flag lets OnShown close the window instead. volatile makes the worker thread's write
    /// visible to the UI thread.
    /// </summary>
    private volatile bool done;

    internal UpgradeWindow()
    {
        Text = "Actualizando L2 Agent Launcher";
        Width = 460; Height = 170;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // With no control box the user cannot close the window; only Finish ends it.
        MaximizeBox = false; MinimizeBox = false; ControlBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Palette.Ink;
        ForeColor = System.Drawing.Color.White;
        Font = new System.Drawing.Font("Segoe UI", 10f);
        TopMost = true;
        var title = new Label { Text = "Actualizando L2 Agent Launcher", Left = 22, Top = 18, Width = 400, Height = 28, Font = new System.Drawing.Font("Segoe UI", 13f, System.Drawing.FontStyle.Bold), ForeColor = Palette.Gold };
        status = new Label { Text = "Esperando a que se cierre el launcher…", Left = 24, Top = 52, Width = 400, Height = 22, ForeColor = Palette.Cyan };
        var bar = new ProgressBar { Left = 24, Top = 84, Width = 396, Height = 14, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
        Controls.AddRange(new Control[] { title, status, bar });
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // This covers a Finish call that arrived before the handle was created, which would
        // otherwise leave Application.Run blocked.
        if (done) Close();
    }

    internal void Finish()
    {
        done = true;
        try
        {
            // Close is posted to the UI thread, because this method runs on the worker thread.
            if (IsHandleCreated) BeginInvoke(new Action(Close));
        }
        catch { }
    }

    internal void SetStatus(string text)
    {
        try
        {
            // Label updates are posted to the UI thread. A status sent before the handle exists is
            // dropped, and the initial waiting text stays.
            if (IsHandleCreated) BeginInvoke(new Action(delegate { status.Text = text; }));
        }
        catch { }
    }
}
