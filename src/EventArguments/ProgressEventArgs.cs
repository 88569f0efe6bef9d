namespace ApplicationCore.EventArguments;

/// <summary>
/// Progress of a long-running task. The final event has Finished set and may carry the task's result in TaskReport.
/// </summary>
public class ProgressEventArgs : EventArgs
{
    public bool Finished { get; set; }
    public string Message { get; set; }
    public bool Error { get; set; }
    public object TaskReport { get; set; }
}
