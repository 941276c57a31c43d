// Stand-in for the Windows shell's COM object WScript.Shell, which does not exist off Windows:
// compiled into Setup only there. A shortcut is a text file of Name=value lines.
using System.Collections.Generic;
using System.IO;

namespace WScript
{
    public sealed class Shell
    {
        /// <summary>
        /// Any path is accepted in this stub, while the real WScript.Shell raises an error when the
        /// shortcut path does not end in .lnk or .url.
        /// </summary>
        public Shortcut CreateShortcut(string path)
        {
            return new Shortcut(path);
        }
    }

    public sealed class Shortcut
    {
        private readonly string path;
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>();

        internal Shortcut(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                int equals = line.IndexOf('=');
                if (equals > 0) fields[line.Substring(0, equals)] = line.Substring(equals + 1);
            }
        }

        private string Get(string name)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : "";
        }

        public string TargetPath { get { return Get("TargetPath"); } set { fields["TargetPath"] = value; } }
        public string WorkingDirectory { get { return Get("WorkingDirectory"); } set { fields["WorkingDirectory"] = value; } }
        public string IconLocation { get { return Get("IconLocation"); } set { fields["IconLocation"] = value; } }
        public string Description { get { return Get("Description"); } set { fields["Description"] = value; } }

        public void Save()
        {
            var lines = new List<string>();
            foreach (KeyValuePair<string, string> field in fields) lines.Add(field.Key + "=" + field.Value);
            File.WriteAllLines(path, lines);
        }
    }
}
