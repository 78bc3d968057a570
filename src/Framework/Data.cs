using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Data
{
    /// <summary>
    /// Where the host keeps its model database; the components only hand it on.
    /// </summary>
    public interface IDBPersist { }

    /// <summary>
    /// The database access handed to the factories; no component reads through it.
    /// </summary>
    public class DBMapper : IDBPersist { }

    public interface ISerializer
    {
        T DeserializeFile<T>(string fileName);
    }

    /// <summary>
    /// Runs a Python script as a child process and reports when it exits.
    /// </summary>
    public interface IPythonManager
    {
        string Executable { set; }
        void ClearExitedHandlers();
        void AddExitedHandler(EventHandler handler);
        void Start(string scriptFileSpec, string workingDirectory);
    }

    /// <summary>
    /// Starts <see cref="Executable"/> with the script in the working directory; the exit handlers
    /// are called when the process ends.
    /// </summary>
    public class PythonManager : IPythonManager
    {
        private readonly List<EventHandler> exitedHandlers = new List<EventHandler>();

        public string Executable { private get; set; }

        public void ClearExitedHandlers()
        {
            exitedHandlers.Clear();
        }

        public void AddExitedHandler(EventHandler handler)
        {
            exitedHandlers.Add(handler);
        }

        public void Start(string scriptFileSpec, string workingDirectory)
        {
            var process = new Process { StartInfo = new ProcessStartInfo(Executable) { WorkingDirectory = workingDirectory, UseShellExecute = false }, EnableRaisingEvents = true };
            process.StartInfo.ArgumentList.Add(scriptFileSpec);
            foreach (var handler in exitedHandlers)
            {
                process.Exited += handler;
            }
            process.Start();
        }
    }
}
