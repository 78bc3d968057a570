namespace ModelComponent
{ /// <summary>
    /// RunnableComponent interface, abstract run-related structures from mcBase
    /// </summary>
    public interface IRunnableComponent
    {
        /// <summary>
        /// Execute the component.
        /// </summary>
        /// <returns>0 is ok, otherwise a component specific error</returns>
        int Run();
    }
}
