/*
 * Declares five update window states, Ready through Legacy, implicitly numbered 0 to 4.
 */
namespace ObneTec.Client
{
    public enum UpdateWindowState
    {
        Ready,
        Downloading,
        Error,
        Latest,
        Legacy,
    }
}
