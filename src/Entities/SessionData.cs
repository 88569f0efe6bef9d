namespace ApplicationCore.Entities;

public class SessionData
{
}
