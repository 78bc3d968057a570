/*
 * Builds a runnable component from a script file spec and working directory.
 */
using ModelFramework;

namespace ModelComponent
{
    public interface IRunnableComponentFactory
    {
        IRunnableComponent CreateRunnableComponent(string pythonScriptFileSpec, string workingDirectory);
    }
}
