// Stand-in for the app's back-end (placeholder until the back-end part is written).
using System.Threading.Tasks;

namespace Servers.Backend
{
    public static class BackendServer
    {
        public static Task RunAsync(string[] args) => Task.CompletedTask;
    }
}
