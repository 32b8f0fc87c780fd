using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ConsoleApp1.Tests
{
    // The stand-in and the bot, each started from its build output as its own process, once for the whole class.
    public class StandInAndBot : IDisposable
    {
        public const string BotId = "100000000000000001";
        public readonly List<string> Posted = new(), Printed = new();
        public readonly Process StandIn, Bot;

        public StandInAndBot()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            StandIn = Start($"stubs/DiscordStandIn/bin/Debug/net10.0/DiscordStandIn.dll --urls {url} 313465176244355073 386362147757752332", Posted);
            WaitFor(Posted, "listening", 0);
            Bot = Start("src/bin/Debug/net10.0/ConsoleApp1.dll", Printed, url);
            WaitFor(Printed, "Ready", 0);
        }

        private static Process Start(string program, List<string> lines, string url = null)
        {
            // Paths resolve four folders above the test's build output, so both programs must
            // already be built in Debug.
            var start = new ProcessStartInfo("dotnet", Path.GetFullPath("../../../../", AppContext.BaseDirectory) + program)
            { RedirectStandardInput = true, RedirectStandardOutput = true };
            if (url != null)
            {
                // The 18-digit id gives 18 bytes, which encode to 24 base64 characters with no
                // padding.
                start.Environment["DISCORD_TOKEN"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(BotId)) + ".standin." + new string('x', 40);
                start.Environment["DISCORD_API_URL"] = url + "/api/v10/";
            }
            var process = Process.Start(start);
            // The handler runs on another thread while WaitFor reads the list, hence the lock, and
            // the null sent at end of stream is stored as an empty line.
            process.OutputDataReceived += (_, e) => { lock (lines) lines.Add(e.Data ?? ""); };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// Polls every 100 ms for up to 30 seconds and returns the first line from index from
        /// onward that contains text, otherwise it throws.
        /// </summary>
        public static string WaitFor(List<string> lines, string text, int from)
        {
            for (var deadline = DateTime.Now.AddSeconds(30); DateTime.Now < deadline; Thread.Sleep(100))
                lock (lines)
                    if (lines.Skip(from).FirstOrDefault(l => l.Contains(text)) is string found) return found;
            throw new TimeoutException("no line with " + text);
        }

        public void Dispose()
        {
            // Kill(true) ends each whole process tree, not just the dotnet host.
            Bot.Kill(true);
            StandIn.Kill(true);
        }
    }

    public class BotTests(StandInAndBot both) : IClassFixture<StandInAndBot>
    {
        private int posted, printed;

        private void Type(params string[] lines)
        {
            // The counts are taken before writing, so later searches skip everything earlier tests
            // produced.
            posted = both.Posted.Count;
            printed = both.Printed.Count;
            foreach (var line in lines) both.StandIn.StandardInput.WriteLine(line);
        }

        private string Posted(string text) => StandInAndBot.WaitFor(both.Posted, text, posted);

        private string Printed(string text) => StandInAndBot.WaitFor(both.Printed, text, printed);

        private void Join(string name)
        {
            Type("+" + name);
            // Waiting for the welcome post makes sure the member exists before a command names
            // them.
            Posted("Welcome " + name);
        }

        [Fact]
        public void Ping()
        {
            Type("owner: $ping");
            Posted("deleted");
            // Takes the mention following " by " in the bot's log line, which the Pong embed must
            // then repeat.
            var owner = Printed("$ping by <@").Split(" by ")[1];
            Assert.Matches($"\"Pong!\",\"description\":\"{owner} \\d+ms", Posted("Pong!"));
        }

        [Fact]
        public void Avatar()
        {
            Join("bob");
            Type("owner: $avatar bob");
            Posted("deleted");
            Assert.Matches("\"Avatar\",.*(https://cdn.discordapp.com/avatars/.+?size=1024)\".*\"image\":{\"url\":\"\\1\"", Posted("Avatar"));
        }

        [Fact]
        public void Say()
        {
            Type("owner: $say hello there");
            Posted("deleted");
            Assert.Contains("\"description\":\"hello there\"", Posted("hello there"));
            Assert.Equal("hello there", Printed("hello there"));
        }

        [Fact]
        public void Cheer()
        {
            Type("owner: $Ganbaruby");
            Assert.Matches("bot: Ganbaruby!! <@\\d+> https://media1.tenor.com/\\S+/tenor.gif", Posted("Ganbaruby"));
        }

        [Fact]
        public void TestEmbed()
        {
            Type("owner: $Test hi some title", "owner: $Test");
            // A second $Test with no arguments leaves empty content, hence the two spaces after
            // "bot:".
            Posted("bot: hi [{\"title\":\"some title\",\"description\":\"<:yes:");
            Posted("bot:  [{\"title\":\"\",\"description\":\"<:yes:");
        }

        [Fact]
        public void Help()
        {
            Type("owner: $help", "owner: $help ping");
            Posted("First help menu");
            Posted("ping help");
        }

        [Fact]
        public void Welcome()
        {
            Type("+carol");
            Assert.Matches("^#313465176244355073 bot:  .*Welcome carol!.*<@\\d+>.*\"image\".*\"inline\":true", Posted("Welcome carol"));
        }

        [Fact]
        public void Farewell()
        {
            Join("dave");
            Type("-dave");
            Posted("#386362147757752332 bot: dave has left us D:");
        }

        [Fact]
        public void EditLog()
        {
            Type("owner: first text", "~owner: second text");
            Printed("Before first text => second text edited");
        }

        [Fact]
        public void NonOwnerIsRefused()
        {
            Join("erin");
            Type("erin: $ping", "owner: $help");
            Printed("Command can only be run by the owner of the bot.");
            Posted("First help menu");
            lock (both.Posted) Assert.DoesNotContain(both.Posted.Skip(posted), l => l.Contains("Pong!"));
        }

        [Fact]
        public void OnlyPrefixedCommandsFromPeopleRun()
        {
            Type($"owner: <@{StandInAndBot.BotId}> help");
            Posted("First help menu");
            // An unprefixed "ping" must not run, and "$Test $ping" makes the bot post "$ping",
            // which must not trigger a command either.
            Type("owner: ping", "owner: $Test $ping");
            Posted("bot: $ping");
            // Written directly rather than through Type, so the marks from the earlier Type still
            // hold and the checks below cover all three inputs.
            both.StandIn.StandardInput.WriteLine("owner: $help ping");
            Posted("ping help");
            lock (both.Posted) Assert.DoesNotContain(both.Posted.Skip(posted), l => l.Contains("Pong!"));
            lock (both.Printed) Assert.DoesNotContain(both.Printed.Skip(printed), l => l.Contains("owner of the bot"));
        }

        [Fact]
        public void CommandErrorsArePrinted()
        {
            Type("owner: $say", "owner: $avatar nobody", "owner: $nosuch");
            Printed("The input text has too few parameters.");
            Printed("User not found.");
            Printed("Unknown command.");
        }
    }
}
