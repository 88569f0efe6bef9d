namespace ApplicationCore.EventArguments;

public class ProgressEventArgs
{
}
