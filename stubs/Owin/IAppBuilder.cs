// Stand-in for the Owin package: the one interface, so that Hangfire.Core restores; nothing loads it at run time.
namespace Owin
{
    public interface IAppBuilder
    {
    }
}
