/*
 * Wraps one shared log4net logger and prefixes each message with the current time and this
 * instance's name.
 */
using System;
using System.Windows.Forms;
using log4net;
using System.Reflection;

namespace AppLauncer
{
    class LLog
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private String name;

        public LLog(String p)
        {
            name = p;
            // Logged at Fatal level, so it passes any level threshold.
            log.Fatal("start log " + p);
        }

        internal void WriteLine(string p)
        {
            log.Info(DateTime.Now + " - " + name + " - " + p);
        }
    }
}
