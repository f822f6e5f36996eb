namespace WebServerManager.Enumerations
{
    /// <summary>
    /// What a pending configuration change does when saved.
    /// </summary>
    public enum ChangeType
    {
        None,
        Add,
        Update,
        Delete
    }
}
