/*
 * Shared helper holding the RGB embed colour and a timestamped console logger; the avatar, say and
 * ping modules each create their own instance of it.
 */
using Discord;
using Discord.Commands;
using System;

namespace ConsoleApp1.Modules.Common
{
    public class Common_c : CommandAttribute
    {
        private Color _okayColor = new Color(251, 117, 228);
        public Color okayColor
        {
            get { return _okayColor; }
        }

        public int Log(SocketCommandContext Context)
        {
            Console.WriteLine(DateTime.Now.ToString() +
                $" {Context.Message} by {Context.User.Mention}"
                );

            return 1;
        }
    }
}
