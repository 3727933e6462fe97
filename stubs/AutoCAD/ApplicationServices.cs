// Stand-in for AutoCAD Map 3D (the host program): the document, the application and its alerts. Not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public class Document
    {
        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }

        /// <summary>One instance of each class that holds commands, as AutoCAD makes it for each drawing.</summary>
        internal Dictionary<Type, object> CommandObjects { get; } = new Dictionary<Type, object>();

        public event CommandEventHandler CommandEnded;

        internal void OnCommandEnded(string globalName) => CommandEnded?.Invoke(this, new CommandEventArgs(globalName));

        /// <summary>Puts the string on the command line, to run when the running command ends.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) =>
            StandInHost.Send(command);
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>The stand-in keeps only CLAYER; any other name is refused, as AutoCAD refuses an unknown variable.</summary>
        public static object GetSystemVariable(string name)
        {
            if (name.Equals("CLAYER", StringComparison.OrdinalIgnoreCase))
                return ((LayerTableRecord)DocumentManager.MdiActiveDocument.Database.Clayer.Object).Name;
            throw new Runtime.Exception("eInvalidInput");
        }

        public static void ShowAlertDialog(string message) => StandInHost.Write("\n" + message + "\n");
    }
}
