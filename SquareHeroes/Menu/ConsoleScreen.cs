/*
 * Shows an on-screen chat and message console above other screens: a translucent strip with a text
 * input, a taller backdrop for the full view, and a TextQueue that holds two sets of 24 text rows.
 * Typed lines either run a slash command or become chat, which is shown locally and, in network
 * games, also sent to the other players. Received chat, bot chat lines, combo notices and other
 * game notices all go into the same queue through DisplayText. Update keeps the console in front
 * of most screens, and the console holds input only while chat is open.
 */
using System.Collections.Generic;
using System.Text;
using Velrovia;
using Velrovia.UI;
using Microsoft.Xna.Framework;
using SquareHeroes.Entities;
using SquareHeroes.Resources;
using Velrovia.Util;
using Velrovia.Util.Extensions;

namespace SquareHeroes.Menu
{
    public class ConsoleScreen : GameScreen
    {
        /// <summary>
        /// Height of the full backdrop, and the share of the aspect-ratio width that the console
        /// spans.
        /// </summary>
        private const float SIZE = 0.8f;
        private const float MESSAGE_TIME = 10.0f;

        Image background, chatBackground;

        TextQueue messageQueue;

        TextInput chatInput;

        bool isFullConsoleVisible;
        bool isChatVisible;

        /// <summary>
        /// The screens beneath keep drawing, updating and receiving input; Update turns input
        /// pass-through off while chat is open.
        /// </summary>
        public ConsoleScreen() : base()
        {
            PassDraw = true;
            PassUpdate = true;
            PassInput = true;
        }

        void SetChatInputEnabled(bool enable)
        {
            if (enable)
            {
                chatInput.SetFocus();
            }
            else
            {
                chatInput.RemoveFocus();
            }
        }

        public bool IsFullConsoleVisible
        {
            get { return isFullConsoleVisible; }
            // Opening the full view also opens chat, because IsChatVisible reads true whenever the
            // full view is shown. Closing it falls back to the plain chat flag, so the input stays
            // only if chat was opened on its own. Any half-typed text is cleared.
            set
            {
                if (value != isFullConsoleVisible)
                {
                    isFullConsoleVisible = value;
                    SetChatInputEnabled(IsChatVisible);
                    chatInput.IsVisible = IsChatVisible;
                    messageQueue.IsFullQueueVisible = value;
                    background.IsVisible = value;
                    chatBackground.IsVisible = IsChatVisible;
                    if (!isFullConsoleVisible)
                    {
                        chatInput.Clear();
                    }
                }

            }
        }

        public bool IsChatVisible
        {
            // True when chat was opened directly or when the full console is shown.
            get { return isChatVisible || isFullConsoleVisible; }
            set
            {
                // Changes only the direct chat flag and leaves the full console state as it is.
                if (value != isChatVisible)
                {
                    isChatVisible = value;
                    SetChatInputEnabled(value);
                    chatInput.IsVisible = value;
                    chatBackground.IsVisible = value;
                }
            }
        }

        public override void Initialize(VelroviaGame game)
        {
            base.Initialize(game);

            float groupYPos = 0.36f; // first text is about this height, items above fall off screen
            // Horizontal coordinates span the aspect ratio. For example, 1920x1080 gives a ratio
            // of 1.778, so the left screen edge is -0.889. The console starts 10% of the width in,
            // at -0.889 + 0.178 = -0.711, and is 1.778 * 0.8 = 1.422 wide.
            float ratio = (float)SquareHeroesGame.Instance.BackBufferWidth / (float)SquareHeroesGame.Instance.BackBufferHeight;
            // Position of messages with individual left & right
            float groupLeftXpos = ((ratio) / 2.0f * -1.0f) + ((1.0f - SIZE) / 2.0f * ratio);
            // Width of messages with individual left & right
            float widthForText = ratio * SIZE;
            // Strip behind the text input, placed on the same row as the input.
            chatBackground = AddSprite("UI\\blackSquare", new Vector2(widthForText, 0.04f), new Vector2(groupLeftXpos, groupYPos), Vector2.Zero);
            chatBackground.Alpha = 64;
            chatBackground.IsVisible = false;

            // Backdrop for the full view, SIZE tall, placed at -0.4.
            background = AddSprite("UI\\blackSquare", new Vector2(widthForText, SIZE), new Vector2(groupLeftXpos, -0.4f), Vector2.Zero);
            background.Alpha = 64;
            background.IsVisible = false;

            // Text Input
            TextInputSettings inputSettings = new TextInputSettings();
            inputSettings.FontName = "Fonts\\MenuFont";
            inputSettings.Size = Vector2.Zero;
            inputSettings.Position = new Vector2(groupLeftXpos + 0.01f, groupYPos);
            inputSettings.FontScreenHeight = new Vector2(0.035f);
            inputSettings.Visible = true;
            inputSettings.Text = "";
            inputSettings.Tint = Color.White;
            inputSettings.MaxLength = 70;
            // The input is initialized and activated against this screen, and its submit callback
            // goes to OnTextEntered.
            chatInput = (TextInput)inputSettings.CreateEntity();
            chatInput.Initialize(this);
            chatInput.Activate(this);
            chatInput.OnTextEntered = OnTextEntered;

            // Message rows start one row below the input line.
            groupYPos -= 0.04f;
            List<Text> fullQueue = new List<Text>();
            List<Text> shortQueue = new List<Text>();

            // Both row sets share the same positions and step 0.031 per row, so the 24th row sits
            // at 0.32 - 23 * 0.031 = -0.393, close to the backdrop's -0.4 position.
            for (int t = 0; t < 24; t++)
            {
                fullQueue.Add(AddText("Fonts\\MenuFont", "", Color.White, new Vector2(0.033f), new Vector2(groupLeftXpos, groupYPos), true));
                shortQueue.Add(AddText("Fonts\\MenuFont", "", Color.White, new Vector2(0.033f), new Vector2(groupLeftXpos, groupYPos), true));
                groupYPos -= 0.031f;
            }
            // The first list is the set affected by IsFullQueueVisible, which the full console
            // toggles.
            messageQueue = new TextQueue(fullQueue, shortQueue, MESSAGE_TIME);
            messageQueue.Initialize(this);
            messageQueue.Activate();
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            // Every frame while active, the console brings itself back in front of the top
            // focusable screen, unless that screen is an UnlocksScreen or a FadeScreen.
            if (IsActivated)
            {
                GameScreen topScreen = parentGame.GetTopScreenThatCanFocus();
                if (topScreen != this && topScreen.GetType() != typeof(UnlocksScreen) && topScreen.GetType() != typeof(FadeScreen))
                {
                    BringToFront();
                }
            }

            // if true, pass through to the screen behind
            PassInput = !IsChatVisible;
        }

        private void OnTextEntered(TextInput ti)
        {
            // An empty submission shows nothing but still closes chat below.
            if (ti.Builder.Length > 0)
            {
                // A leading slash tries a console command; an unrecognised one such as "/hello" is
                // shown as ordinary chat.
                if (ti.Builder[0] == '/')
                {
                    if (!HandleConsoleCommand(ti.Builder))
                    {
                        ShowChatText(ti.Builder);
                    }
                }
                else
                {
                    ShowChatText(ti.Builder);
                }

                // The builder is cleared only after its text has been shown or sent.
                ti.ClearBuilder();
            }

            // Chat opened on its own closes after each submit, while in the full console it stays
            // open.
            if (!isFullConsoleVisible)
            {
                IsChatVisible = false;
            }
        }

        private bool HandleConsoleCommand(StringBuilder sb)
        {
            // Commands work only in network games, so elsewhere every slash line falls back to
            // chat. /yes and /no cast a vote and report the line as handled.
            if (GameStatus.Instance.IsNetworkGame)
            {
                if (sb.EqualsString("/yes", true))
                {
                    Voting.Vote(true);

                    return true;
                }
                else if (sb.EqualsString("/no", true))
                {
                    Voting.Vote(false);

                    return true;
                }
            }

            return false;
        }

        private void ShowChatText(StringBuilder sb)
        {
            // Nothing is shown or sent while chat is restricted, or when there is no first local
            // human to attribute the line to.
            if (SquareHeroesGame.IsChatRestricted)
            {
                return;
            }

            PlayerInstanceSettings loginSettings = GameStatus.Instance.FirstLocalHuman;
            if (loginSettings == null)
            {
                return;
            }

            // The line is echoed locally under the player's name and colour first, then in network
            // games the same text is sent.
            messageQueue.DisplayText(loginSettings.DisplayName, sb, loginSettings.Color, Color.White);

            if (GameStatus.Instance.IsNetworkGame)
            {
                Network.SendChatMsg(sb.ToString());
            }
        }

        /// <summary>
        /// handle received chat messages
        /// </summary>
        /// <param name="gamer">the sender</param>
        /// <param name="msg">the chat message</param>
        internal void OnChatMessageReceived(Microsoft.Xna.Framework.Net.NetworkGamer sender, string msg)
        {
            if (SquareHeroesGame.IsChatRestricted)
            {
                return;
            }

            StringBuilder sb = SingleStringBuilder.AcquireBuilder();
            sb.Append(msg);
            // Senders whose Tag is not a Player are shown in gray, under their gamertag.
            Player player = sender.Tag as Player;
            Color textColor = player != null ? player.PlayerInstanceSettings.Color : Color.Gray;
            messageQueue.DisplayText(sender.Gamertag, sb, textColor, Color.White);
        }

        /// <summary>
        /// Handle received chat messages
        /// </summary>
        /// <param name="player">Player to display messasge from</param>
        /// <param name="chat">Cat. of text</param>
        /// <param name="messageId">Message index</param>
        internal void OnChatTypeReceived(Player player, ChatMessageType chat, int messageId)
        {
            // Bot chat text is looked up by type and index, the same pair that Notify returns
            // after picking a random message.
            StringBuilder sb = SingleStringBuilder.AcquireBuilder();
            sb.Append(BotChatMessages.GetMessage(chat, messageId));

            PlayerInstanceSettings settings = player.PlayerInstanceSettings;
            messageQueue.DisplayText(settings.DisplayName, sb, settings.Color, Color.White);
        }

        internal int Notify(ChatMessageType chat, Player player)
        {
            // Picks a random message of the given type and shows it under the player's name. It
            // returns the index so the identical line can be rebuilt through OnChatTypeReceived.
            int messageId = 0;
            StringBuilder sb = SingleStringBuilder.AcquireBuilder();
            sb.Append(BotChatMessages.GetRandomMessage(chat, out messageId));

            PlayerInstanceSettings settings = player.PlayerInstanceSettings;
            messageQueue.DisplayText(settings.DisplayName, sb, settings.Color, Color.White);
            return messageId;
        }

        internal void NotifyCombo(ComboType notification, Player player = null)
        {
            StringBuilder sb = SingleStringBuilder.AcquireBuilder();
            // The combo text serves as a format string filled with the player's display name, or
            // with "?" when no player is given.
            sb.AppendFormat(GetMessageForCombo(notification), player == null ? "?" : player.PlayerInstanceSettings.DisplayName);
            PlayerInstanceSettings settings = player == null ? null : player.PlayerInstanceSettings;
            // There is no heading; the message takes the player's colour, or white when no player
            // is given.
            messageQueue.DisplayText(string.Empty, sb, Color.White, settings != null ? settings.Color : Color.White);
        }

        internal void Notify(string heading, string msg, Color color)
        {
            StringBuilder sb = SingleStringBuilder.AcquireBuilder();
            sb.Append(msg);
            // The heading is shown in white and the message in the given colour.
            messageQueue.DisplayText(heading, sb, Color.White, color);
        }

        internal void Notify(StringBuilder sb, Color color)
        {
            // The caller's builder goes straight to the queue, with no heading.
            messageQueue.DisplayText(null, sb, Color.White, color);
        }

        internal void FastFowardMessages()
        {
            messageQueue.FastFowardTextItems(12.0);
        }

        private string GetMessageForCombo(ComboType notification)
        {
            switch (notification)
            {
                case ComboType.FirstKill: return Strings.ConsoleNotify_Combo_FirstKill;
                case ComboType.DoubleKill: return Strings.ConsoleNotify_Combo_DoubleKill;
                case ComboType.MultiKill: return Strings.ConsoleNotify_Combo_MultiKill;
                case ComboType.MegaKill: return Strings.ConsoleNotify_Combo_MegaKill;
                case ComboType.DevastationKill: return Strings.ConsoleNotify_Combo_Devastation;
                case ComboType.KillingStreak: return Strings.ConsoleNotify_Combo_KillingStreak;
                case ComboType.StreakBreaker: return Strings.ConsoleNotify_Combo_StreakBreaker;
                case ComboType.Suicidal: return Strings.ConsoleNotify_Combo_Suicidal;
                case ComboType.Jackpot: return Strings.ConsoleNotify_Combo_Jackpot;
                // Combo types not listed give an empty string, so NotifyCombo shows an empty line.
                default: return string.Empty;
            }
        }
    }
}
