/*
 * Starts the managed application on a worker thread once no update is running and a downloaded app
 * folder exists. Run keeps calling DoRun every 500 ms until one launch succeeds or close is
 * called. DoRun swaps %NAME% tokens in the launch setting for folder names found under the
 * application path. It then starts the command with that path as the working directory.
 * LauncherMain and Updater poll isLaunched, isRunning and getInfo from their own threads.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using log4net;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace AppLauncer
{
    class App
    {
        private LLog log = new LLog("App");
        private LauncherMain main;
        private bool launched=false;
        private String error;
        private Process process;
        private bool closed;

        public App(LauncherMain main)
        {
            this.main = main;

            // make sure log dir is there
            Directory.CreateDirectory(Path.Combine(main.getProperties().getApplicationPath(),"logs"));

            log.WriteLine("application path "+main.getProperties().getApplicationPath());

            // Main Thread
            Thread t = new Thread(Run);
            t.Start();
        }

        public void close() {
            closed = true;
        }

        public bool isLaunched(){
            return this.launched;
        }

        public bool isRunning()
        {
            return this.process != null && !this.process.HasExited;
        }
            

        public String getInfo()
        {
            return this.error ?? "";
        }

        public bool isAppFolderEmpty() {
            string[] dirs = Directory.GetDirectories(main.getProperties().getApplicationPath());

            // The constructor creates the logs folder, which counts as one subdirectory. So fewer
            // than two means no app folder has been downloaded yet: with only logs present the
            // count is 1 and this returns true.
            return dirs.Length < 2;
        }

        /// <summary>
        /// DoRun returns false when a plain variable names a folder that isn't there yet, so the
        /// launch is retried. closed is checked only between attempts, not inside DoRun's wait for
        /// the updater.
        /// </summary>
        private void Run()
        {
            // make sure that the earlier update reached the app directory
            while (isLaunched() == false && !DoRun() && !closed)
            {
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Returns the bare name of the first folder whose name starts with s, ignoring case, or
        /// null. DoRun passes dirs in descending order, so with app-1 and app-2 present, "APP"
        /// gives app-2.
        /// </summary>
        private String findDir(String s, String[] dirs) {
            String found=null;

            foreach (String dir in dirs)
            {
                String p = Path.GetFileName(dir);

                if (p.ToLower().IndexOf(s.ToLower())==0 && found==null)
                {
                    found = p;
                }                
            }
            return found;
        }

        /// <summary>
        /// A name with an underscore is read as PREFIX_ARG. Only the SEMICOLONLIST prefix adds
        /// text; any other prefix, or a missing folder, gives "" rather than null, so the launch
        /// goes ahead. A plain name that matches no folder returns null, which makes DoRun fail.
        /// </summary>
        private String parseVariable(String s, String[] dirs) {
            String ret = "";

            log.WriteLine("parsing variable " + s);

            String[] strings = s.Split('_');

            // check for special vars
            if (strings.Length > 1)
            {
                String pre = strings[0];
                String p = strings[1];

                if (pre.Equals("SEMICOLONLIST"))
                {
                    String st = findDir(p, dirs);
                    if (st!=null)
                    {
                        string[] files = Directory.GetFiles(Path.Combine(main.getProperties().getApplicationPath(), st));
                        foreach (String f in files)
                        {
                            // Paths are relative to the working directory: SEMICOLONLIST_LIB with
                            // folder lib-b holding a.jar and b.jar gives lib-b\a.jar;lib-b\b.jar;
                            ret += Path.Combine(st, Path.GetFileName(f)) + ";";
                        }
                    }
                }
            }
            else
            {
                String element = findDir(s, dirs);

                if (element != null)
                {
                    log.WriteLine("found dir " + element);
                    ret += element;
                }
                else
                {
                    log.WriteLine("failed to initialize variable " + s);
                    return null;
                }
            }
            return ret;
        }

        private bool DoRun()
        {
            String launch = main.getProperties().get("launch");

            log.WriteLine("launch " + launch);

            while (main.isUpdating() || this.isAppFolderEmpty()) {
                Thread.Sleep(100);
            }

            String[] dirs = Directory.GetDirectories(main.getProperties().getApplicationPath());
            String[] sortedlist = dirs.OrderByDescending(x => x).ToArray();
            log.WriteLine("dirs " + sortedlist.Length);

            if (sortedlist.Length == 0)
            {
                log.WriteLine("app directory empty");
                return false;
            }

            String cmd = "";

            // Splitting "%APP%\run.exe -x" on % gives "", "APP" and "\run.exe -x". An empty piece
            // between two others comes from %% and becomes a literal %. Any piece that is all
            // upper case and contains a letter is treated as a variable.
            String[] strings = launch.Split(new string[] { "%" }, 10, StringSplitOptions.None);

            for (int i = 0; i < strings.Length; i++) {
                String s = strings[i];

                log.WriteLine("split " + s);

                if (s.Length == 0 && i > 0 && i < strings.Length - 1) {
                    cmd += "%";
                } 
                else if (s.Equals(s.ToUpper()) && s.Any(Char.IsLetter))
                {
                     String v = parseVariable(s, sortedlist);
                     if (v == null)
                     {
                         return false;
                     }
                     cmd += v;
                }
                else
                {
                    cmd += s;
                }                
            }

            log.WriteLine("CMD " + cmd);

            // Only the first space separates the executable from its arguments, so the executable
            // path itself cannot contain a space.
            int space = cmd.IndexOf(' ');
            string exec = space < 0 ? cmd : cmd.Substring(0, space);
            string args = space < 0 ? "" : cmd.Substring(space + 1);

            log.WriteLine("exec " + exec);
            log.WriteLine("args " + args);
  
            ProcessStartInfo info = new ProcessStartInfo();
            info.WorkingDirectory = main.getProperties().getApplicationPath();
            info.FileName = exec;
            info.Arguments = args;

            this.process = Process.Start(info);

            log.WriteLine("started process " + process?.Id + " (could be null)");

            launched = true;
            return true;
        }

    }
}
