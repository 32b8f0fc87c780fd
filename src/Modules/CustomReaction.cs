/*
 * Owner-only chat commands: one reposts text as an embed, one posts a cheer with a gif link and
 * one posts a test embed. Each sends its reply in the invoking channel, then logs through the
 * module's Common_c instance.
 */
using Discord;
using Discord.Commands;
using ConsoleApp1.Modules.Common;
using System;
using System.Threading.Tasks;

namespace ConsoleApp1.Modules
{
    public class CustomReaction : ModuleBase<SocketCommandContext>
    {
        private Common_c common = new Common_c();

        [Command("say"), RequireOwner]
        public async Task SayAsync([Remainder] string text)
        {
            var embedBuilder = new EmbedBuilder();
            embedBuilder.WithDescription(text)
                .WithColor(common.okayColor);                

            await Context.Message.DeleteAsync();
            await ReplyAsync("", false, embedBuilder.Build());

            Console.WriteLine(text);

            common.Log(Context);
        }

        [Command("Ganbaruby"), RequireOwner]
        public async Task CheerAsync()
        {
            await ReplyAsync($"Ganbaruby!! " +
                             $"{Context.User.Mention} " +
                             "https://media1.tenor.com/images/61bcbafc85870" +
                             "fdb1db95ac298f9b8f8/tenor.gif?itemid=7273202");

            common.Log(Context);

        }

        [Command("Test"), RequireOwner]
        public async Task TestAsync(string channel = "",[Remainder] string channelDescription = "")
        {
            var embedBuilder = new EmbedBuilder();
            embedBuilder.WithTitle(channelDescription)
                .WithColor(common.okayColor)
                .WithDescription("<:yes:382933117771448321>");
                

            await ReplyAsync(channel, false, embedBuilder.Build());

            common.Log(Context);

        }
    }
}
