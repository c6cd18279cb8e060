// Stand-in for AutoCAD's ribbon and toolbar library, written from the plug-in's calls; a build for
// real AutoCAD references AutoCAD's own assemblies instead.
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Windows.ToolBars;

namespace Autodesk.Windows
{
    public class RibbonItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public bool ShowImage { get; set; }
        public bool ShowText { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsVisible { get; set; }
        public object ToolTip { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
    }

    public class ApplicationMenuItem : RibbonButton { }

    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public string Command { get; set; }
        public bool IsHelpEnabled { get; set; }
        public Uri HelpSource { get; set; }
        public string HelpTopic { get; set; }
    }

    public class RibbonItemEventArgs : EventArgs
    {
        public RibbonItem Item { get; set; }
    }

    public class ApplicationMenuContent
    {
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public class ApplicationMenu
    {
        public ApplicationMenuContent MenuContent { get; } = new ApplicationMenuContent();
    }

    public static class ComponentManager
    {
        /// <summary>
        /// Nothing in this stub raises ItemInitialized, whereas AutoCAD raises it as ribbon items
        /// are created, so handlers attached to it never run here.
        /// </summary>
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
        public static QuickAccessToolBarSource QuickAccessToolBar { get; } = new QuickAccessToolBarSource();
        public static ApplicationMenu ApplicationMenu { get; } = new ApplicationMenu();
    }
}

namespace Autodesk.Windows.ToolBars
{
    public class QuickAccessToolBarSource
    {
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }
}
