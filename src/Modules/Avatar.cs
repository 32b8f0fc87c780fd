/*
 * Owner-only avatar command: it builds an embed showing the given user's avatar image and link,
 * deletes the invoking message, posts the embed and logs the call to the console.
 */
using ConsoleApp1.Modules.Common;
using Discord;
using Discord.Commands;
using System.Threading.Tasks;

namespace ConsoleApp1.Modules.User
{
    public class Avatar : ModuleBase<SocketCommandContext>
    {
        [Command("avatar"), RequireOwner]
        public async Task AvatarAsync(Discord.WebSocket.SocketUser user)
        {        
            var embedBuilder = new EmbedBuilder();            
            string avatar = user.GetAvatarUrl(ImageFormat.Auto, 1024);

            Common_c common = new Common_c();
            embedBuilder.WithTitle("Avatar")
                .WithDescription($"[{user.Mention} requested by " +
                                 $"{Context.User.Mention}]\r\n" +
                                 $"{avatar}")
                .WithImageUrl(avatar)
                .WithColor(common.okayColor);

            // Deleting first removes the owner's command text from the channel before the reply
            // appears.
            await Context.Message.DeleteAsync();
            await ReplyAsync("", false, embedBuilder.Build());

            common.Log(Context);
        }

    }

}
