// Stand-ins for the two WPF names RoomClient reads the signed-in token through
// (Application.Current is App app, then app.AuthToken); the real App is a WPF Application.
namespace System.Windows
{
    public class Application
    {
        public static Application? Current { get; set; }
    }
}

namespace GalmeLin.APP
{
    public class App : System.Windows.Application
    {
        public string? AuthToken { get; set; }
    }
}
