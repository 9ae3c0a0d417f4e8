// Stand-in for the booru sites and the app's back-end, which can't be had here: one program,
// loopback listeners only. Each part runs until the process ends.
using System.Threading.Tasks;

namespace Servers
{
    public static class Program
    {
        public static Task Main(string[] args) => Task.WhenAll(Booru.BooruSites.RunAsync(args), Backend.BackendServer.RunAsync(args));
    }
}
