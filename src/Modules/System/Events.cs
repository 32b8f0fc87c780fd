/*
 * Declares an empty Events class in the system modules namespace.
 */
using ConsoleApp1.Modules.Common;
using Discord;
using Discord.Commands;
using Discord.WebSocket;

namespace ConsoleApp1.Modules.System
{
    public class Events
    {
    }
}
