// Stand-in for AutoCAD's application services, written from the plug-in's calls; a build for real
// AutoCAD references AutoCAD's own assemblies instead.
using System;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Editor
    {
        /// <summary>
        /// This stub writes to the console, whereas AutoCAD's Editor.WriteMessage prints to the
        /// command line.
        /// </summary>
        public void WriteMessage(string message) { Console.Write(message); }
    }

    public class Document
    {
        public Editor Editor { get; } = new Editor();
    }

    public class DocumentCollectionEventArgs : EventArgs { }
    public class DocumentDestroyedEventArgs : EventArgs { }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public string Name { get; set; }
    }

    public class DocumentCollection
    {
        public event EventHandler<DocumentCollectionEventArgs> DocumentCreated;
        public event EventHandler<DocumentDestroyedEventArgs> DocumentDestroyed;
        public event EventHandler<DocumentCollectionEventArgs> DocumentBecameCurrent;
        public Document MdiActiveDocument { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static event EventHandler Idle;
        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged;
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static Version Version { get; } = new Version(26, 0);
        /// <summary>
        /// This stub prints the message to the console, where AutoCAD shows a modal alert dialog.
        /// </summary>
        public static void ShowAlertDialog(string message) { Console.WriteLine(message); }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class ResultBuffer { }
}

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags { Modal = 0, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }
}
