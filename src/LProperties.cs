/*
 * Loads key=value settings from a file and offers accessors with defaults. init must run first;
 * until then get returns null for every key.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AppLauncer
{
    class LProperties
    {
        private Dictionary<String,String> data = new Dictionary<String,String>();
        private LLog log = new LLog("Properties");

        public void init(String filepath)
        {
            // read line by line
            foreach (String line in System.IO.File.ReadAllLines(filepath))
            {
                int pos = line.IndexOf('=');
                if (pos > 0) {
                    // Splits at the first '=', so a value may itself contain '='. Nothing is
                    // trimmed, lines with no '=' or starting with '=' are skipped, and a repeated
                    // key makes Dictionary.Add throw.
                    data.Add(line.Substring(0,pos), line.Substring(pos+1));
                }
            }

            log.WriteLine("updateurl "+this.getUpdateURL());
        }

        public bool getBorderless() {
            String p = get("window.border");
            // The window is borderless unless window.border is exactly "true".
            if (p==null || !p.Equals("true"))
            {
                return true;
            }
            else
            { 
                return false;
            }
        }
        public String getUpdateURL()
        {
            return get("url.update");
        }

        public String getAppData()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        public String getAppName()
        { 
            return this.get("app.name");
        }

        public String getApplicationPath()
        {
            // App folders live under the user's roaming application data, in a folder named by
            // app.name.
            return Path.Combine( getAppData(), getAppName());
        }

        public String getTempPath()
        {
            String p = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
            // Falls back to the system temp folder when the internet cache path is empty.
            return p.Length > 0 ? p : Path.GetTempPath();
        }

        public String get(String name)
        {
            if (this.data.ContainsKey(name))
            {
                return data[name];
            }
            else
            {
                return null;
            }
        }

        public int getSleepBetweenUpdates()
        {
            String p = get("update.delay");
            if (p==null || p.Length==0)
            {
                // defaults to 13 hours
                return 13 * 3600000;
            }
            else
            {
                // update.delay is in minutes, so "30" gives 1,800,000 ms. A non-numeric value
                // makes int.Parse throw. The default is 46,800,000 ms.
                int time = int.Parse(p);
                time *= 60000;
                return time;
            }
        }

        internal string getTitle()
        {
            return get("window.title");
        }
    }
}
