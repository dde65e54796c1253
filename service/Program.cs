using System;
using System.Drawing;
using System.Windows.Forms;

using library.briritix;
using library.common;

namespace library.service
{
    /// <summary>
    /// Runs BririTixService behind a tray icon until Exit is chosen or a client sends CLOSE_APP.
    /// </summary>
    static class Program
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        [STAThread]
        static void Main()
        {
            BririTixService service = new BririTixService();
            ContextMenu menu = new ContextMenu(new MenuItem[] { new MenuItem("Exit", (sender, e) => Application.Exit()) });
            NotificationIcon icon = new NotificationIcon(SystemIcons.Application, null, menu);
            service.Shutdown += () => Application.Exit();
            icon.show();
            service.start();
            logger.Info("Running");
            Application.Run();
            service.stop();
            icon.close();
        }
    }
}
