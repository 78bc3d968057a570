// Stand-in for the host program's part: builds a component from its Python configuration
// script through RunnableComponentFactory and runs it.
using System;
using System.IO;
using Data;
using ModelComponent;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: runner <config.py> <workingDirectory> [<logsum config.py>]");
            return 2;
        }
        string script = Path.GetFullPath(args[0]), workingDirectory = Path.GetFullPath(args[1]);
        string logsumScript = args.Length > 2 ? Path.GetFullPath(args[2]) : null;
        // Relative file names in the configurations are taken from the working directory.
        Directory.SetCurrentDirectory(workingDirectory);
        var factory = new RunnableComponentFactory(new PythonManager());
        IRunnableComponent component = factory.CreateRunnableComponent(script, workingDirectory);
        if (component is ILogsumUser && logsumScript != null)
        {
            (component as ILogsumUser).TourModeChoiceLogsum = factory.CreateRunnableComponent(logsumScript, workingDirectory) as TourModeChoiceLogit;
        }
        int result = component.Run();
        Console.WriteLine("Run returned {0}", result);
        return 0;
    }
}
