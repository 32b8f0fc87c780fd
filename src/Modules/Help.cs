/*
 * Owner-only help group: "$help" alone runs DefaultHelp and "$help ping" runs PingHelp, and each
 * replies with fixed text.
 */
using Discord;
using Discord.Commands;
using System;
using System.Threading.Tasks;

namespace ConsoleApp1.Modules
{
    [Group("help"), RequireOwner]

    public class Help : ModuleBase<SocketCommandContext>
    {
        [Command]
        public async Task DefaultHelp()
        {
            await ReplyAsync("First help menu");

        }

        [Command("ping")]
        public async Task PingHelp()
        {
            await ReplyAsync("ping help");
        }
    }
}
