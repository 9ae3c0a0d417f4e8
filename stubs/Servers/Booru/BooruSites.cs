// Stand-in for the booru sites (placeholder until the booru part is written).
using System.Threading.Tasks;

namespace Servers.Booru
{
    public static class BooruSites
    {
        public static Task RunAsync(string[] args) => Task.CompletedTask;
    }
}
