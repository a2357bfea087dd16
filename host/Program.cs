// The host example: does what Unity does for BoardDemo, and no more. It points the data and save
// folders at this machine, puts BoardDemo on a GameObject with its Inspector defaults and runs
// frames (Update, coroutines, LateUpdate, OnGUI Layout and Repaint) with time moving on. The text
// each Repaint draws is printed when it changes; the captions given are pressed in order, each as
// soon as it is drawn.
//
//   dotnet run --project host -- [--watch] [--frames N] [--save DIR] [caption ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CardGame.Board;
using UnityEngine;

namespace CardGame.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var captions = new Queue<string>();
            int frames = 20000;
            string save = null;
            bool watch = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--frames") frames = int.Parse(args[++i]);
                else if (args[i] == "--save") save = args[++i];
                else if (args[i] == "--watch") watch = true;
                else captions.Enqueue(args[i]);
            }
            Board.Start(save, !watch);
            string last = "";
            int played = AudioSource.Played.Count;
            for (int f = 0; f < frames && !Application.quitRequested; f++)
            {
                if (captions.Count > 0 && Board.Press(captions.Peek())) Console.WriteLine("> " + captions.Dequeue());
                else Board.Step();
                string text = Board.Text();
                if (text != last) Console.WriteLine(last = text);
                for (; played < AudioSource.Played.Count; played++) Console.WriteLine("~ " + AudioSource.Played[played]);
            }
            UnityEngine.Host.Quit();
            if (captions.Count > 0) Console.WriteLine("never shown: " + captions.Peek());
            return captions.Count == 0 ? 0 : 1;
        }
    }

    /// <summary>Unity's part: the scene, the player loop and the pointer.</summary>
    public static class Board
    {
        public const float FrameTime = 0.05f;
        static Vector2 mouse;

        /// <summary>A BoardDemo on a new GameObject; the data is the shipped StreamingAssets, saves go to saveDir (else a new temp folder).</summary>
        public static BoardDemo Start(string saveDir, bool humanPlays)
        {
            Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
            Application.persistentDataPath = saveDir ?? Directory.CreateTempSubdirectory("cardgame").FullName;
            Application.quitRequested = false;
            // The scene's camera looks down on the board from seat 0's side.
            Camera.main.transform.position = new Vector3(0f, 12f, -14f);
            Camera.main.transform.LookAt(Vector3.zero);
            var board = new GameObject("Board").AddComponent<BoardDemo>();
            board.humanPlays = humanPlays;
            // No art or sound ships: the scene's assets are blank placeholders named for their slot.
            board.gameLogo = new Texture2D(4, 4) { name = "logo placeholder" };
            board.musicTheme = new AudioClip("music theme", 60f);
            board.musicBattle = new AudioClip("music battle", 60f);
            board.musicBoss = new AudioClip("music boss", 60f);
            board.musicWon = new AudioClip("music won", 5f);
            board.musicLost = new AudioClip("music lost", 5f);
            foreach (string key in new[] { "card_play", "summon", "attack", "hit", "death", "spell", "click", "won", "lost" })
                board.sfx.Add(new SfxEntry { key = key, clips = new[] { new AudioClip("sfx " + key, 0.5f) } });
            return board;
        }

        public static void Step(params Event[] input)
        {
            var events = new List<Event>();
            foreach (Event e in input) { events.Add(At(EventType.Layout)); events.Add(e); }
            events.Add(At(EventType.Layout));
            events.Add(At(EventType.Repaint));
            UnityEngine.Host.Frame(FrameTime, events.ToArray());
        }

        public static void Step(int frames) { for (int i = 0; i < frames; i++) Step(); }

        /// <summary>
        /// Clicks the middle of a drawn item whose text (or its first line) is caption and that no
        /// later image covers, preferring one that is a button or lies under one; "caption#n" takes
        /// the n-th such item in drawing order. False when none is drawn.
        /// </summary>
        public static bool Press(string caption)
        {
            int nth = caption.LastIndexOf('#') > 0 && int.TryParse(caption.Substring(caption.LastIndexOf('#') + 1), out int n) ? n : 0;
            if (nth > 0) caption = caption.Substring(0, caption.LastIndexOf('#'));
            List<GuiItem> drawn = GUI.Drawn;
            bool Under(int k, string kind) => drawn.Skip(k + 1).Any(o => o.kind == kind && o.enabled && o.rect.Contains(drawn[k].rect.center));
            List<int> shown = Enumerable.Range(0, drawn.Count).Where(k => drawn[k].enabled && !Under(k, "image")
                && (drawn[k].text == caption || drawn[k].text.Split('\n')[0] == caption)).ToList();
            if (shown.Count < Math.Max(1, nth)) return false;
            int i = nth > 0 ? shown[nth - 1] : shown.FirstOrDefault(k => drawn[k].kind == "button" || Under(k, "button"), shown[0]);
            mouse = drawn[i].rect.center;
            Step(At(EventType.MouseDown), At(EventType.MouseUp));
            // One more frame lets the game's coroutines answer the click before anything else is read.
            Step();
            return true;
        }

        /// <summary>Steps until caption is drawn, then presses it; false if it is not drawn within the frames.</summary>
        public static bool PressWhenShown(string caption, int frames = 4000)
        {
            for (int i = 0; i < frames; i++) { if (Press(caption)) return true; Step(); }
            return false;
        }

        public static string Text() => string.Join(" | ", GUI.Drawn.Where(d => d.text.Length > 0).Select(d => d.text.Replace("\n", " / ")));

        static Event At(EventType type) => new Event { type = type, screenMouse = mouse };
    }
}
