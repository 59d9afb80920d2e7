/*
 * Job that returns its tools by ref, so callers can change them in place, and also gives the tool
 * set shown to clients.
 */
namespace Jobs
{
    public interface IJobInstanceToolsUser
    {
        Colony Owner { get; }

        ref JobInstanceTools GetJobInstanceTools();
        ToolSet GetClientShownToolSet();
    }
}
