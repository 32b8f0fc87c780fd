/*
 * Owner-only ping command that reports elapsed milliseconds in an embed, deletes the invoking
 * message and logs the call.
 */
using Discord;
using ConsoleApp1.Modules.Common;
using Discord.Commands;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ConsoleApp1.Modules
{
    public class Ping : ModuleBase<SocketCommandContext> 
    {
        private Common_c common = new Common_c();

        private EmbedBuilder embedBuild(Stopwatch latency)
        {
            var embedBuilder = new EmbedBuilder();
            embedBuilder.WithTitle("Pong!")
                .WithDescription($"{Context.User.Mention}" +
                                 $" {(int)latency.Elapsed.TotalMilliseconds}ms")
                .WithColor(common.okayColor);
            return embedBuilder;
        }

        [Command("ping"), RequireOwner]
        public async Task PingAsync()
        {
            // The stopwatch starts before the delete and is read when embedBuild runs after it, so
            // the time covers the deletion round trip; 42.7 ms shows as 42.
            Stopwatch latency = Stopwatch.StartNew();

            await Context.Message.DeleteAsync();
            await ReplyAsync("", false, embedBuild(latency).Build());                

            common.Log(Context);
        }

    }
}
