/*
 * Two contracts for modules that render into a named target: both expose target, name, a script
 * runner, debug output and render, and the IP-based variant adds onUpdated taking an IP and a type
 * string.
 */
namespace ObreNia
{
    public interface IHtmlIPBasedModule
    {
        string target { get; }
        bool targetExists { get; }
        string name { get; }
        string runJS(string func, string script);
        void debugMessage(string str);
        bool render();
        void onUpdated(string ip, string otype);
    }

    public interface IHtmlModule
    {
        string target { get; }
        bool targetExists { get; }
        string name { get; }
        string runJS(string func, string script);
        void debugMessage(string str);
        bool render();
    }
}
