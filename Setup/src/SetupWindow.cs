/*
 * Installs or upgrades the launcher into a folder the user picks, from a fixed-size dialog. The
 * suggested folder comes from Setup.DetectExisting or local app data. Every edit of the
 * destination rechecks whether the folder already holds a launcher, and the button and status text
 * switch between install and update to match. A click refuses an upgrade while a launcher runs
 * from that folder, then disables the inputs and runs Setup.Install on a worker thread. Success
 * turns the button into a close button, and failure re-enables the inputs and shows the error. The
 * window can't be closed while the button is disabled.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Diagnostics;

internal sealed class SetupWindow : Form {
    TextBox destination;
    CheckBox shortcuts;
    Button install;
    Label status;

    internal SetupWindow() {
        Text = "Instalar L2 Agent Launcher";
        Width = 630;
        Height = 330;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Palette.Ink;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);

        var title = new Label { Text = "L2 AGENT LAUNCHER", Left = 26, Top = 24, Width = 550, Height = 34, Font = new Font("Segoe UI", 19, FontStyle.Bold), ForeColor = Palette.Gold };
        var sub = new Label { Text = "Un mundo de Lineage II dominado por la IA.", Left = 28, Top = 68, Width = 550, Height = 26, ForeColor = Palette.Cyan };
        // An existing install is preferred, so the dialog opens in update mode when one is found.
        string suggested = Setup.DetectExisting() ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Setup.FolderName);
        destination = new TextBox { Left = 28, Top = 108, Width = 465, Text = suggested };
        var choose = new Button { Text = "Elegir…", Left = 500, Top = 105, Width = 85, Height = 30, ForeColor = Color.Black };
        choose.Click += delegate {
            using (var dialog = new FolderBrowserDialog()) {
                if (dialog.ShowDialog() == DialogResult.OK) destination.Text = Pick(dialog.SelectedPath);
            }
        };
        shortcuts = new CheckBox { Text = "Crear accesos directos en Escritorio e Inicio", Left = 28, Top = 151, Width = 550, Checked = true };
        install = new Button { Text = "Instalar", Left = 450, Top = 211, Width = 135, Height = 38, ForeColor = Color.Black };
        status = new Label { Text = "", Left = 28, Top = 196, Width = 408, Height = 80 };
        install.Click += InstallClick;
        destination.TextChanged += delegate { UpdateMode(); };
        // The install button is only disabled while Setup.Install is running, so closing is
        // refused until it finishes or fails.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!install.Enabled) e.Cancel = true; };
        Controls.AddRange(new Control[] { title, sub, destination, choose, shortcuts, install, status });
        // Sets the initial label and status for the suggested folder, because the TextChanged
        // handler only fires on later edits.
        UpdateMode();
    }

    // Point the user at a launcher folder: keep a detected launcher, keep an existing
    // full destination, otherwise suggest a fresh folder inside what they chose.
    static string Pick(string selected) {
        // A folder that is itself a launcher, or a parent holding one under either folder name, is
        // returned as is, so an upgrade is detected.
        if (Setup.IsLauncherFolder(selected)) return selected;
        foreach (string name in new[] { Setup.FolderName, Setup.LegacyFolderName }) {
            string candidate = Path.Combine(selected, name);
            if (Setup.IsLauncherFolder(candidate)) return candidate;
        }
        return Path.Combine(selected, Setup.FolderName);
    }

    /// <summary>
    /// A relative path counts as a fresh install, and GetFullPath throwing on a malformed path
    /// falls into the catch as false.
    /// </summary>
    bool Upgrading() {
        try {
            return Path.IsPathRooted(destination.Text) && Setup.IsLauncherFolder(Path.GetFullPath(destination.Text));
        } catch {
            return false;
        }
    }

    void UpdateMode() {
        // Skipped while the button is disabled, so the progress text of a running install is not
        // overwritten.
        if (install == null || !install.Enabled) return;
        bool update = Upgrading();
        install.Text = update ? "Actualizar" : "Instalar";
        string renamed = null;
        if (update) {
            try {
                string existing = Path.GetFullPath(destination.Text).TrimEnd(Path.DirectorySeparatorChar);
                // A result that differs from the current folder means the upgrade will move the
                // install, and the status text names the new folder.
                string resolved = Setup.UpgradeDestination(existing);
                if (!Setup.SamePath(resolved, existing)) renamed = resolved;
            } catch { }
        }
        status.Text = !update
            ? "No se modificará tu cliente de Lineage II."
            : (renamed != null
                ? "Se detectó una versión anterior. Se actualizará y pasará a la carpeta " + renamed + ", conservando tus cuentas y ajustes."
                : "Se detectó una versión anterior en esta carpeta. Se actualizará conservando tus cuentas y ajustes.");
    }

    // Either launcher name counts, so upgrading across the unmo rename still asks the user to close it.
    static bool LauncherRunning(string folder) {
        foreach (string exe in new[] { Setup.ExeName, Setup.LegacyExeName }) {
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe))) {
                try {
                    // A process whose main module can't be read counts as running from this
                    // folder, so the user is asked to close it. The finally block disposes each
                    // process, including on the early return.
                    if (string.Equals(Path.GetDirectoryName(process.MainModule.FileName), folder, StringComparison.OrdinalIgnoreCase)) return true;
                } catch { return true; } finally { process.Dispose(); }
            }
        }
        return false;
    }

    async void InstallClick(object sender, EventArgs e) {
        // Inputs are read on the UI thread before the await, because the worker thread running
        // Setup.Install must not touch controls.
        string target = destination.Text; bool links = shortcuts.Checked; bool up = Upgrading();
        if (up && LauncherRunning(Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar))) {
            MessageBox.Show(this, "Cierra L2 Agent Launcher antes de actualizar, también desde la bandeja del sistema (junto al reloj).", Setup.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        install.Enabled = false; destination.Enabled = false; shortcuts.Enabled = false;
        status.Text = up ? "Actualizando…" : "Instalando…";
        try {
            // The await resumes on the UI thread, so the controls below can be updated directly.
            string installed = await Task.Run(delegate { return Setup.Install(target, links, up, null); });
            status.Text = (up ? "Actualización completada." : "Instalación completada.") + " Abre L2 Agent Launcher desde su acceso directo o desde " + Path.Combine(installed, Setup.ExeName) + ".";
            install.Text = "Cerrar";
            // The install handler is detached before the close handler is added, so a later click
            // only closes the window.
            install.Click -= InstallClick;
            install.Click += delegate { Close(); };
            install.Enabled = true;
        } catch (Exception ex) {
            status.Text = "No se completó la instalación.";
            MessageBox.Show(this, ex.Message, Setup.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Re-enabled so the user can fix the folder and retry. UpdateMode isn't rerun, so the
            // failure message stays until the destination text changes.
            install.Enabled = true; destination.Enabled = true; shortcuts.Enabled = true;
        }
    }
}
