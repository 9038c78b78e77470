using System;
using System.Diagnostics;

namespace BeldeNix
{
    internal sealed class Tool
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }   // base64 PNG, may be empty
        public string Exe { get; set; }
    }

    internal static class Discovery
    {
        const int DescribeTimeoutMs = 5000;

        public static System.Collections.Generic.List<Tool> Discover(string dir, string self)
        {
            var tools = new System.Collections.Generic.List<Tool>();
            string[] files = System.IO.Directory.GetFiles(dir, "*.exe");
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            string launcher = System.IO.Path.GetFullPath(self);
            foreach (var exe in files)
            {
                // The launcher itself is never run.
                if (string.Equals(exe, launcher, StringComparison.OrdinalIgnoreCase))
                    continue;
                var tool = Describe(exe);
                if (tool != null) tools.Add(tool);
            }
            return tools;
        }

        static Tool Describe(string exe)
        {
            // A program that fails here is logged and left out, so one bad program never hides the others.
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = "--describe",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(exe) ?? "",
                };
                using (var p = Process.Start(psi))
                {
                    // The output is read while waiting, so a full pipe cannot stall the program.
                    var output = p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(DescribeTimeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        Log.Write(exe + ": no answer to --describe within " + DescribeTimeoutMs + " ms");
                        return null;
                    }
                    if (p.ExitCode != 0)
                    {
                        Log.Write(exe + ": --describe exited with " + p.ExitCode);
                        return null;
                    }
                    string[] lines = output.Result.Replace("\r", "").Split('\n');
                    string name = lines[0].Trim();
                    if (name.Length == 0)
                    {
                        Log.Write(exe + ": --describe printed no name");
                        return null;
                    }
                    return new Tool
                    {
                        Name = name,
                        Description = lines.Length > 1 ? lines[1].Trim() : "",
                        Icon = lines.Length > 2 ? lines[2].Trim() : "",
                        Exe = exe,
                    };
                }
            }
            catch (Exception ex)
            {
                Log.Write(exe + ": could not run --describe: " + ex.Message);
                return null;
            }
        }
    }
}
