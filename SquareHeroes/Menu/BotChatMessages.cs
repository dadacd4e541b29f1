/*
 * Returns canned chat lines by category. The category's integer value selects one of four groups.
 * GetRandomMessage picks a line within that group and reports its index, and GetMessage returns
 * the same text for that category and index.
 */
namespace SquareHeroes.Menu {
    static class BotChatMessages {
        public static string GetRandomMessage(ChatMessageType chat, out int messageId)
        {
            var messages = s_messages[(int)chat];
            messageId = Velrovia.Util.Rand.Next(messages.Length);
            return messages[messageId];
        }

        public static string GetMessage(ChatMessageType chat, int messageId)
        {
            // There are no bounds checks here: an index or category value outside the table throws
            // IndexOutOfRangeException.
            return s_messages[(int)chat][messageId];
        }

        private static string[][] s_messages = new string[][] {
            new string[] { "Hello", "Hi", "Howzit", "Gday", "Yo", "HAI", "Good luck", "GL HF!" },
            new string[] { "Grrrrrrr!", "That is it.", "WTF?!", "Hacks!", "Are you cheating?", "You're kidding me", "n00b", "Go back to kindergarten" },
            new string[] { "Prepare to die!", "You're asking for it", "Time to eat lead buddy", "Revenge!", "I'll get you this time", "You are so dead", "Die!", "Time to meet your maker!" },
            new string[] { "Got you!", "You got owned", "Take that!", "Get outa my kitchen", "Aaaaw yeah", "You like that?", "Oh snap!", "Too easy" },
        };
    }
}
