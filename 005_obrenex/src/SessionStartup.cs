/// <summary>
/// Holds a session ID and a command string as public fields.
/// </summary>
public class SessionStartup
{
  public string m_SessionID;
  public string m_sCmd;

  public SessionStartup()
  {
  }
}
