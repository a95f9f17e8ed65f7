namespace fi.zenleren.EMVLumoErrors
{
    /// <summary>
    /// Carries an error from the class and function where it happened to whoever stores or shows it.
    /// </summary>
    public delegate void ErrorMessageEventHandler(string className, string functionName, string errorMessage);
}
