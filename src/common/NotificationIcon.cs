using System;
using System.Drawing;
using System.Windows.Forms;

namespace library.common
{
    /// <summary>
    /// Notification Icon class. Appears in System Tray.
    /// </summary>
    public class NotificationIcon
    {
        /// <summary>
        /// Icon to display in the system tray
        /// </summary>
        private Icon _icon;
        /// <summary>
        /// A null assignment is ignored, so the icon can be swapped but never cleared through this
        /// property.
        /// </summary>
        public Icon icon
        {
            get { return _icon; }
            set 
            {
                if (value != null)
                {
                    _icon = value;
                    _notifyIcon.Icon = _icon;

                    //there are no default events or delegates for the expiration of balloonTips
                    //so just set an event on the type of notication that will close it after it closes
                    //otherwise it stays around and points to random things...
                    _notifyIcon.BalloonTipClosed += (sender, e) =>
                    {
                        // After this handler disposes the tray icon, later calls to show, hide or
                        // close act on a disposed NotifyIcon.
                        var thisIcon = (NotifyIcon)sender;
                        thisIcon.Visible = false;
                        thisIcon.Dispose();
                    };
                }
            }
        }
        /// <summary>
        /// EventHandler for the double click
        /// </summary>
        private EventHandler _doubleClick;
        /// <summary>
        /// A non-null assignment replaces the previous handler.
        /// </summary>
        public EventHandler doubleClick
        {
            get { return _doubleClick; }
            set
            {
                if (value != null)
                {
                    _notifyIcon.DoubleClick -= _doubleClick;
                    _doubleClick = value;
                    _notifyIcon.DoubleClick += _doubleClick;
                }
            }
        }

        /// <summary>
        /// Context menu for the Tray Icon
        /// </summary>
        private ContextMenu _menu;
        /// <summary>
        /// Null is ignored here as well, so an existing menu can be replaced but not removed.
        /// </summary>
        protected ContextMenu menu
        {
            get { return _menu; }
            set
            {
                if (value != null)
                {
                    _menu = value;
                    _notifyIcon.ContextMenu = _menu;
                }
            }
        }

        /// <summary>
        /// Local _notifyIcon member
        /// </summary>
        private NotifyIcon _notifyIcon;

        /// <summary>
        /// Default C/Tor
        /// </summary>
        public NotificationIcon()
            :this(null)
        {}

        /// <summary>
        /// C/Tor that takes an icon
        /// </summary>
        /// <param name="displayIcon">Icon to display on the Notification Area (System Tray)</param>
        public NotificationIcon(Icon displayIcon)
            :this(displayIcon, null)
        {}

        /// <summary>
        /// C/Tor that takes an icon and where to call back for double-click event
        /// </summary>
        /// <param name="displayIcon">Icon to display on the Notification Area (System Tray)</param>
        /// <param name="doubleClickEvent">EventHandler for the double-click callback</param>
        public NotificationIcon(Icon displayIcon, EventHandler doubleClickEvent)
            :this(displayIcon, doubleClickEvent, null)
        {}

        /// <summary>
        /// C/Tor that takes an icon, double-click callback, and context menu
        /// </summary>
        /// <param name="displayIcon">Icon to display on the Notification Area (System Tray)</param>
        /// <param name="doubleClickEvent">EventHandler for the double-click callback</param>
        /// <param name="contextMenu">ContextMenu to display on right-click</param>
        public NotificationIcon(Icon displayIcon, EventHandler doubleClickEvent, ContextMenu contextMenu)
        { 
            // The NotifyIcon must exist before the property setters run, since each of them writes
            // straight to it.
            this._notifyIcon = new NotifyIcon();
            // Any of these arguments may be null; the setters skip null values and leave the
            // defaults in place.
            this.icon = displayIcon;
            this.doubleClick = doubleClickEvent;
            this.menu = contextMenu;
        }

        /// <summary>
        /// Opens the Notification Icon, and sets its Icon to Visible
        /// </summary>
        public void show()
        {
            _notifyIcon.Visible = true;
        }

        /// <summary>
        /// Closes the Notification Icon: removes its icon/it's gone for good
        /// </summary>
        public void close()
        {
            // The icon is hidden before it is disposed so that it is removed from the tray right
            // away.
            hide();
            _notifyIcon.Icon = null;
            _notifyIcon.Dispose();
            // After close, calling show, hide or close again throws NullReferenceException because
            // the field is null.
            _notifyIcon = null;
        }

        /// <summary>
        /// Hides the Notification Icon: removes its icon (within the system tray)
        /// </summary>
        public void hide()
        {
            _notifyIcon.Visible = false;
        }
    }
}
