/*
 * Entry point that configures a Discord socket client and puts it and the command service in a
 * dependency container. It hooks join, leave, edit and log events, registers command modules and
 * signs in with a token from the environment. Main blocks on runBotAsync, which never returns.
 * Messages reach HandleCommandAsync, which strips a "$" or mention prefix and runs the matching
 * command.
 */
using ConsoleApp1.Modules.Common;
using Discord;
using Discord.Commands;
using Discord.Net.Rest;
using Discord.WebSocket;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace ConsoleApp1
{
    class Program
    {
        private DiscordSocketClient _client;
        private CommandService _commands;
        private IServiceProvider _services;

        static void Main(string[] args)
        {
            new Program().runBotAsync()
                .GetAwaiter()
                .GetResult();
        }

        public async Task runBotAsync()
        {
            // The cache of 100 messages lets edit events find the earlier version locally; the
            // member intent is needed for join and leave events and the content intent for reading
            // command text.
            var _config = new DiscordSocketConfig
            {
                MessageCacheSize = 100,
                GatewayIntents = GatewayIntents.AllUnprivileged | GatewayIntents.GuildMembers | GatewayIntents.MessageContent,
            };
            // When DISCORD_API_URL is set, every REST request goes to that base address, since the
            // provider ignores the url it is given.
            string apiUrl = Environment.GetEnvironmentVariable("DISCORD_API_URL");
            if (apiUrl != null)
                _config.RestClientProvider = url => DefaultRestClientProvider.Create()(apiUrl);

            _client = new DiscordSocketClient(_config);
            _commands = new CommandService();

            _services = new ServiceCollection()
                .AddSingleton(_client)
                .AddSingleton(_commands)
                .BuildServiceProvider();

            //Tokens and Modules here
            string botToken = Environment.GetEnvironmentVariable("DISCORD_TOKEN");

            _client.UserJoined += AnnounceUserJoined;
            _client.UserLeft += AnnounceUserLeft;
            _client.MessageUpdated += LogMessageUpdated;

            _client.Log += Log;

            // Registering before login attaches the message handler and modules before any message
            // can arrive.
            await RegisterCommandsAsync();

            await _client.LoginAsync(TokenType.Bot, botToken);
            await _client.StartAsync();

            // A delay of -1 waits indefinitely, keeping the process alive while events are
            // handled.
            await Task.Delay(-1);
        }

        //Events Here

        
        private async Task LogMessageUpdated(Cacheable<IMessage,ulong> arg1, SocketMessage arg2, ISocketMessageChannel arg3)
        {
            // GetOrDownloadAsync uses the cached message if present and otherwise fetches it over
            // REST.
            var oldMsg = await arg1.GetOrDownloadAsync();
            var NewMsg = arg2.Content;
            Console.WriteLine($"Before {oldMsg} => " + $"{NewMsg} edited");
        }

        // User leaves the server
        private async Task AnnounceUserLeft(SocketGuild guild, SocketUser user)
        {
            var channel = guild.GetTextChannel(386362147757752332);

            await channel.SendMessageAsync($"{user.Username} has left us D:");
        }

        // User joins the server
        private async Task AnnounceUserJoined(SocketGuildUser user)
        {
            var channel = user.Guild.GetTextChannel(313465176244355073);
            var embedBuilder = new EmbedBuilder();
            var yellow = new Color(255, 250, 40);

            embedBuilder.WithTitle($"Welcome {user}!（＾_＾）! " + ":heart:")
                .WithDescription($"Hello {user.Mention} " +
                                 "<:KannaWave:372561118025220096> ")
                .AddField("Make sure to check out the rules!<:RooYay:366578818552692736>",
                                "Contact Faculty for any further questions", true)
                .WithImageUrl("https://images-ext-2.discordapp.net/external/eNhtB1tGKWIcuU4YaNrBFSsu3pCS-5saPnPQYDO0oG0/https/fat.gfycat.com/BriefSafeFattaileddunnart.gif")
                .WithColor(yellow);

            await channel.SendMessageAsync("", false, embedBuilder.Build());
        }
                        
        private Task Log(LogMessage arg)
        {
            Console.WriteLine(arg);
            return Task.CompletedTask;
        }

        public async Task RegisterCommandsAsync()
        {
            _client.MessageReceived += HandleCommandAsync;

            // Every ModuleBase class in the entry assembly is found and its commands built with
            // services from the container.
            await _commands.AddModulesAsync(Assembly.GetEntryAssembly(), _services);
        }

        private async Task HandleCommandAsync(SocketMessage arg)
        {
            var message = arg as SocketUserMessage;
            var argPos = 0;

            // Messages that are not user messages fail the cast and are skipped, as are messages
            // from bots.
            if (message is null || message.Author.IsBot) return; 

            // argPos ends just past the prefix, so for "$ping" it is 1 and parsing starts at
            // "ping".
            if (message.HasStringPrefix("$", ref argPos) ||
                message.HasMentionPrefix(_client.CurrentUser, ref argPos)
                )
            {
                var context = new SocketCommandContext(_client, message);

                var result = await _commands.ExecuteAsync(context, argPos, _services);

                // Failures such as an unknown command or a caller who is not the owner are only
                // written to the console.
                if (!result.IsSuccess)
                    Console.WriteLine(result.ErrorReason);
            }
        }

    }
}
