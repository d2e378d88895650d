/*
 * Drives the necromancer tome and its related features through the running game, using console
 * commands, simulated button presses, item and block activation, and single frame steps. Each test
 * reaches the window through OpenTome, which closes and reopens it by command so that it is
 * rebuilt from the current world time, unlocked recipes and player cvars. The small lookup helpers
 * then read its labels, textures and chapter buttons by id. Tests that change shared state put it
 * back afterwards, several in finally blocks, because other tests expect an exact chapter list and
 * default sizes.
 */
using System.IO;
using System.Linq;
using Example;
using NecromancerTome;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class TomeTests
    {
        /// <summary>
        /// Every window check and close in these tests goes through the local player's window
        /// manager.
        /// </summary>
        private static GUIWindowManager Windows => Game.Player.PlayerUI.windowManager;

        private static XUiC_NecroTome OpenTome()
        {
            // Closing first makes the command open the tome afresh, so it reflects world time or
            // unlocks changed since the last open; the Blood Tide check after moving the clock
            // depends on this.
            Windows.Close("necroTome");
            Game.Run("necrotome");
            return Game.Player.PlayerUI.xui.GetChildByType<XUiC_NecroTome>();
        }

        /// <summary>
        /// Looks a child controller up by id and casts its view; a wrong id or view type fails here
        /// with an exception rather than an assertion.
        /// </summary>
        private static T View<T>(XUiController _c, string _id) where T : XUiView => (T)_c.GetChildById(_id).ViewComponent;

        private static string Label(XUiController _c, string _id) => View<XUiV_Label>(_c, _id).Text;

        private static XUiC_SimpleButton Button(XUiController _c, string _id) => (XUiC_SimpleButton)_c.GetChildById(_id);

        /// <summary>
        /// Scans only the chapter buttons btnCh1 to btnCh20 and keeps the captions of the visible
        /// ones, in button order. On a chapter page every chapter button is hidden, so the result
        /// is empty.
        /// </summary>
        private static string[] Contents(XUiController _tome) =>
            Enumerable.Range(1, 20).Select(i => Button(_tome, "btnCh" + i)).Where(b => b.ViewComponent.IsVisible).Select(b => b.Text).ToArray();

        [Fact]
        public void TheTomeOpensOnItsContentsAndTurnsAChaptersPages()
        {
            Game.Start();
            // World time is saved and set to zero so that no day-based chapter appears and the
            // contents hold exactly the four base chapters.
            ulong time = Host.World.worldTime;
            Host.World.worldTime = 0;
            try
            {
                TocAndPages();
            }
            finally
            {
                Host.World.worldTime = time;
                Windows.Close("necroTome");
            }
        }

        private static void TocAndPages()
        {
            XUiC_NecroTome tome = OpenTome();
            Assert.True(tome.IsOpen);
            Assert.Equal("Contents", Label(tome, "lblTitle"));
            // the chapters open from the start, in one centred column, on one page
            Assert.Equal(new[] { "The Necromancer", "The Knife", "Possession", "The Rat" }, Contents(tome));
            // the four page buttons show their captions
            Assert.Equal(new[] { "Contents", "Previous", "Next", "Close" }, new[] { "btnToc", "btnPrev", "btnNext", "btnClose" }.Select(b => Button(tome, b).Text));
            // Pins the fourth chapter button's horizontal position, so a layout change that moves
            // the column breaks this check.
            Assert.Equal(370, Button(tome, "btnCh4").ViewComponent.Position.x);
            // On the contents page there is nothing to page to, so Next and Contents are both
            // hidden.
            Assert.False(Button(tome, "btnNext").ViewComponent.IsVisible);
            Assert.False(Button(tome, "btnToc").ViewComponent.IsVisible);

            Button(tome, "btnCh2").Press();
            Assert.Equal("The Knife", Label(tome, "lblTitle"));
            // The page label reads current page over page count; The Knife has three pages.
            Assert.Equal("1 / 3", Label(tome, "lblPage"));
            XUiV_Texture image = View<XUiV_Texture>(tome, "imgPage");
            Assert.Equal("@modfolder(NecromancerTome):Textures/necroTomeKnife.png", image.Path);
            Assert.True(image.IsVisible);
            Assert.False(View<XUiV_Video>(tome, "vidPage").IsVisible);
            // Opening a chapter hides every chapter button.
            Assert.Empty(Contents(tome));
            // no page before the first
            Button(tome, "btnPrev").Press();
            Assert.Equal("1 / 3", Label(tome, "lblPage"));
            Button(tome, "btnNext").Press();
            Button(tome, "btnNext").Press();
            Assert.Equal("3 / 3", Label(tome, "lblPage"));
            Assert.Equal("In the mind palace your spirit walks the halls of memory; the book of memories waits there. The knife's power attack costs health.", Label(tome, "lblText"));
            // On the last page Next stays visible but is disabled, while on the contents page it
            // was hidden.
            Assert.False(Button(tome, "btnNext").Enabled);

            Button(tome, "btnToc").Press();
            Assert.Equal("Contents", Label(tome, "lblTitle"));
            // Returning to the contents hides the page image and clears its path; the image view
            // fetched earlier is the same object, which is why its state can be checked after the
            // switch.
            Assert.False(image.IsVisible);
            Assert.Null(image.Path);
            Assert.Equal(4, Contents(tome).Length);

            Button(tome, "btnClose").Press();
            Assert.False(Windows.IsWindowOpen("necroTome"));
        }

        [Fact]
        public void ChaptersOpenWithTheLetterTheirRecipesAndTheFifthDay()
        {
            EntityPlayerLocal player = Game.Player;
            ulong time = Host.World.worldTime;
            // Unlocking this recipe, which the test's own comment calls learning the dog's book,
            // makes The Dog chapter appear; it is locked again in the finally block so other tests
            // still see four chapters.
            Recipe dog = CraftingManager.GetRecipe("bookSummonZombieDog");
            dog.unlocked = true;
            // 4 * 24000 - 1 = 95999 is the last tick before 96000, where the Blood Tide chapter is
            // expected to appear; the next assertion shows it missing one tick early.
            Host.World.worldTime = 4 * 24000 - 1;
            try
            {
                // the dog's book learnt, the wolf's not; day 4 is too early for the tide
                XUiC_NecroTome tome = OpenTome();
                Assert.Equal(new[] { "The Necromancer", "The Knife", "Possession", "The Rat", "The Dog" }, Contents(tome));
                // Moving the clock alone does not change an open tome; it must be opened again for
                // the new chapter to show.
                Host.World.worldTime = 4 * 24000;
                tome = OpenTome();
                // The tide chapter is expected last, after the recipe chapters.
                Assert.Equal("The Blood Tide", Contents(tome).Last());
            }
            finally
            {
                dog.unlocked = false;
                Host.World.worldTime = time;
            }
        }

        // The player reads the note in hand.
        private static void Read(string _note)
        {
            Inventory inv = Game.Player.inventory;
            int held = inv.holdingItemIdx;
            inv.SetItem(9, new ItemStack(ItemClass.GetItem(_note), 1));
            inv.SetHoldingItemIdx(9);
            inv.holdingItem.ExecuteAction(0, inv.holdingItemData, true);
            inv.SetItem(9, null);
            inv.SetHoldingItemIdx(held);
        }

        [Fact]
        public void TheDukesNoteWaitsForItsFlashbackAndOpensTheLetterChapter()
        {
            XUi xui = Game.Player.PlayerUI.xui;
            Read("noteDuke01");
            // Reading this note plays the flashback first: the game pauses and the note's message
            // box is held back until the video ends.
            Assert.Equal(Patch_XUiC_MessageBoxWindowGroup_ShowOkCancel_NoteFlashback.NoteFlashbackVideoPath, XUiC_VideoPlayer.Played.Last());
            Assert.True(GameManager.Instance.IsPaused());
            Assert.False(Windows.IsWindowOpen(XUiC_MessageBoxWindowGroup.WindowName));

            // Ending the video unpauses the game and lets the held-back message box open.
            xui.GetChildByType<XUiC_VideoPlayer>().EndVideo(true);
            Assert.False(GameManager.Instance.IsPaused());
            XUiC_MessageBoxWindowGroup box = XUiC_MessageBoxWindowGroup.Get(xui);
            Assert.True(Windows.IsWindowOpen(XUiC_MessageBoxWindowGroup.WindowName));
            Assert.Equal(("Note from the Duke", Localization.Get("noteDuke01Desc")), (box.Title, box.Text));
            box.buttons[0].Press();
            Assert.False(Windows.IsWindowOpen(XUiC_MessageBoxWindowGroup.WindowName));

            // the letter is read: its chapter comes first and plays the flashback beside the text
            XUiC_NecroTome tome = OpenTome();
            // Reading the letter sets a player cvar that puts this chapter first, ahead of the
            // base chapters, so it is reached through btnCh1.
            Assert.Equal("The Duke's Letter", Contents(tome)[0]);
            Button(tome, "btnCh1").Press();
            XUiV_Video video = View<XUiV_Video>(tome, "vidPage");
            Assert.Equal(Patch_XUiC_MessageBoxWindowGroup_ShowOkCancel_NoteFlashback.NoteFlashbackVideoPath, video.VideoUri);
            Assert.True(video.IsVisible);
            // While the video is visible the text label is expected to be 590 wide, sharing the
            // page with the video.
            Assert.Equal(590, View<XUiV_Label>(tome, "lblText").Size.x);
            Windows.Close("necroTome");
            // Closing the tome clears the video's URI to an empty string.
            Assert.Equal("", video.VideoUri);

            // another note's box opens at once
            int played = XUiC_VideoPlayer.Played.Count;
            Read("noteSurvivor01");
            Assert.Equal(played, XUiC_VideoPlayer.Played.Count);
            Assert.Equal("Survivor's Note", box.Title);
            Assert.StartsWith("Day twelve.", box.Text);
            box.buttons[0].Press();
            Assert.False(Windows.IsWindowOpen(XUiC_MessageBoxWindowGroup.WindowName));
            // Removing the letter cvar puts the base contents back; left in place, the letter
            // chapter would stay first and shift every btnCh index that other tests rely on.
            Game.Player.Buffs.CVars.Remove(NecroTomeBook.LetterReadCVar);
        }

        [Fact]
        public void TheMemoryBookOpensTheTomeAndBearsItsAuthor()
        {
            Vector3i pos = new Vector3i(90, 60, 90);
            BlockValue value = Block.GetBlockValue("necroMemoryBook");
            Block book = value.Block;
            EntityPlayerLocal player = Game.Player;
            // Single() requires the book to offer exactly one activation command.
            BlockActivationCommand read = book.GetBlockActivationCommands(Host.World, value, pos, player).Single();
            Assert.Equal(("read", "book"), (read.text, read.icon));
            Assert.Equal("Press F to read the book of memories", book.GetActivationText(Host.World, value, pos, player));
            Windows.Close("necroTome");
            // Only the "read" command opens the tome; any other command name returns false and
            // leaves the window closed.
            Assert.False(book.OnBlockActivated("take", Host.World, pos, value, player));
            Assert.False(Windows.IsWindowOpen("necroTome"));
            Assert.True(book.OnBlockActivated("read", Host.World, pos, value, player));
            Assert.True(Windows.IsWindowOpen("necroTome"));
            Windows.Close("necroTome");

            // placed, the book's model bears the player's name
            float height = BlockNecroMemoryBook.AuthorHeight, width = BlockNecroMemoryBook.AuthorMaxWidth;
            try
            {
                Host.World.SetBlockRPC(pos, value);
                // Placing the block creates its block entity, whose model has a child named
                // NecroAuthor that carries the text mesh.
                Transform author = Host.World.blockEntities[pos].transform.Find("NecroAuthor");
                Assert.Equal(player.PlayerDisplayName, author.GetComponent<TextMesh>().text);
                // once its text is built, scaled to the spine's height, or to its width when the name is long
                Bounds text = author.GetComponent<MeshRenderer>().localBounds;
                Host.Frame();
                // Mesh height times local scale gives the rendered height; after the frame it is
                // 0.03, the default spine height, to four decimals.
                Assert.Equal(0.03f, text.size.y * author.localScale.y, 4);
                // The command's reply echoes the new height, and the already placed book is
                // rescaled from 0.03 to 0.02.
                Assert.Contains("h 0.02", Game.Run("necroauthor h 0.02"));
                Assert.Equal(0.02f, text.size.y * author.localScale.y, 4);
                Game.Run("necroauthor w 0.03");
                // Capping the width at 0.03 makes the width the binding limit, so the scaled
                // width, not the height, equals 0.03.
                Assert.Equal(0.03f, text.size.x * author.localScale.x, 4);
            }
            finally
            {
                BlockNecroMemoryBook.AuthorHeight = height;
                BlockNecroMemoryBook.AuthorMaxWidth = width;
                Host.World.SetBlockRPC(pos, BlockValue.Air);
            }
        }

        [Fact]
        public void NecroshotSavesTheScreenIntoTheMailbox()
        {
            string said = Game.Run("necroshot tome");
            // The shot file is named after the command argument, here tome.png, under the
            // NecroMailbox/shots folder in user game data.
            string shot = Path.Combine(GameIO.GetUserGameDataDir(), "NecroMailbox", "shots", "tome.png");
            Assert.True(File.Exists(shot));
            // The console reply names the saved path after a fixed prefix; the file is deleted so
            // the next run starts without it.
            Assert.Contains("снимок: " + shot, said);
            File.Delete(shot);
        }

        [Fact]
        public void TheMailboxRunsTheCommandsOfCmdTxt()
        {
            Game.Start();
            // MindControl.Hot is a static that the mailbox command changes, so its value is saved
            // and put back at the end.
            float hot = MindControl.Hot;
            string cmd = Path.Combine(GameIO.GetUserGameDataDir(), "NecroMailbox", "cmd.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(cmd));
            // Three lines: an unknown command, a blank line, and a valid command, which checks
            // that a bad line does not block the ones after it.
            File.WriteAllLines(cmd, new[] { "necronothing", "", "necrodream hot 0.25" });
            int console = SdtdConsole.Lines.Count;
            // Frames step until the mailbox empties the file, with a cap of 60 frames, so a
            // mailbox that never processes the file ends the loop and fails the assertion below.
            for (int i = 0; i < 60 && File.ReadAllText(cmd).Length > 0; i++)
            {
                Host.Frame();
            }
            // a wrong line does not stop the next one; each runs once
            Assert.Equal("", File.ReadAllText(cmd));
            // Only console lines written since the count was taken are searched, so older output
            // cannot satisfy the check.
            Assert.Contains(SdtdConsole.Lines.Skip(console), l => l.Contains("unknown command"));
            Assert.Equal(0.25f, MindControl.Hot);
            MindControl.Hot = hot;
            File.Delete(cmd);
        }
    }
}
