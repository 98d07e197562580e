/*
 * Tests target-name parsing, the generated sound cues, how GameAudio uses players, and the drawing
 * of the target. The audio tests give GameAudio a RecordingAudioManager whose Player objects only
 * record Play and Stop. WaitFor polls for a condition instead of asserting at once, since players
 * can be created after the call that caused them has returned. PixelAboveTarget draws a whole
 * frame into a bitmap and maps a world point to a pixel, so drawing is checked by one colour.
 */
using Mortar.Game.Audio;
using Mortar.Game.Rendering;
using Mortar.Game.State;
using Plugin.Maui.Audio;
using SkiaSharp;

namespace Mortar.Tests;

/// <summary>Targets, sound and drawing.</summary>
public sealed class AssetTests
{
    [Fact]
    public void TargetNamesParseLeniently()
    {
        Assert.Equal(TargetKind.MonsterTruck, TargetKindInfo.Parse("monster-truck"));
        Assert.Equal(TargetKind.MonsterTruck, TargetKindInfo.Parse("Monster Truck"));
        Assert.Equal(TargetKind.Building, TargetKindInfo.Parse("  "));
        Assert.Equal(TargetKind.Building, TargetKindInfo.Parse("dragon"));
        Assert.Equal(TargetKind.Penguin, TargetKindInfo.ResolveForRound(random: false, TargetKind.Penguin));
    }

    [Fact]
    public void EachCueIsA16BitMonoWavOfItsLength()
    {
        (byte[] wav, double seconds)[] cues =
        [
            (ProceduralSfx.LaunchWav(), 1.32), (ProceduralSfx.IncomingWhistleWav(), 14),
            (ProceduralSfx.GroundExplosionWav(), 1.26), (ProceduralSfx.HitExplosionWav(), 2.33),
        ];
        foreach (var (wav, seconds) in cues)
        {
            using var reader = new BinaryReader(new MemoryStream(wav));
            Assert.Equal("RIFF", new string(reader.ReadChars(4)));
            // The RIFF size counts everything after its own 8 bytes of id and size.
            Assert.Equal(wav.Length - 8, reader.ReadInt32());
            Assert.Equal("WAVEfmt ", new string(reader.ReadChars(8)));
            // In order: fmt chunk size 16, format 1 (PCM), 1 channel, 44100 Hz, byte rate 88200
            // (44100 samples of 2 bytes), block align 2 and 16 bits.
            Assert.Equal((16, 1, 1, 44100, 88200, 2, 16),
                (reader.ReadInt32(), reader.ReadInt16(), reader.ReadInt16(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt16(), reader.ReadInt16()));
            Assert.Equal("data", new string(reader.ReadChars(4)));
            // Whole samples of 2 bytes each; the 14 s whistle gives 617400 samples, so 1234800
            // bytes.
            Assert.Equal((int)(44100 * seconds) * 2, reader.ReadInt32());
            // A 44-byte header leaves room only for the fmt and data chunks, so no other chunk may
            // be present.
            Assert.Equal(44 + (int)(44100 * seconds) * 2, wav.Length);
        }
    }

    [Fact]
    public void FiringPlaysOneCueAndAMutedGamePlaysNone()
    {
        var manager = new RecordingAudioManager();
        var session = new GameSession();
        using var audio = new GameAudio(manager);
        audio.Bind(session);
        session.Fire();
        manager.WaitFor(players => players.Count == 1 && players[0].Played);
        // The pause lets any late second cue appear before only one player is accepted.
        Thread.Sleep(100);
        Assert.Single(manager.Players);

        audio.Enabled = false;
        // While muted, a whole shot, fired and resolved, must create no new player at all.
        session.FireAndResolve(session.Scenario.SolutionAngleDeg, session.Scenario.SolutionPower);
        Thread.Sleep(100);
        Assert.Single(manager.Players);
    }

    [Fact]
    public void NoMoreThanEightWhistlesSound()
    {
        var manager = new RecordingAudioManager();
        var session = Sessions.On(Scenario.CreateRandom(5));
        using var audio = new GameAudio(manager);
        audio.Bind(session);
        int incoming = 0;
        session.IncomingStarted += _ => incoming++;
        session.AngleDeg = session.Scenario.SolutionAngleDeg;
        session.Power = session.Scenario.SolutionPower;

        // Ten shells 0.1 s apart; each whistle is let start before the next shell comes over.
        for (int tick = 0; tick < 2000 && incoming < 10; tick++)
        {
            // Shots go out on ticks 0, 5, … 45, ten in all, each 5 × 0.02 = 0.1 s apart.
            if (tick < 50 && tick % 5 == 0) session.Fire();
            session.Update(0.02f);
            // Each tick waits until every incoming shell so far has a played whistle, so whistles
            // start in shell order.
            manager.WaitFor(players => players.Count(p => p.IsWhistle && p.Played) == incoming);
        }

        var whistles = manager.Players.Where(p => p.IsWhistle).ToList();
        Assert.Equal(10, whistles.Count);
        // All ten whistles were made, and Stop was called on two of them, leaving eight sounding.
        Assert.Equal(8, whistles.Count(p => !p.Stopped));
    }

    [Fact]
    public void AWhistleStillBeingMadeWhenTheScenarioChangesFallsSilent()
    {
        // The whistle's CreatePlayer blocks until the hold is set, keeping the player "being
        // made".
        var manager = new RecordingAudioManager { WhistleHold = new(false) };
        var session = Sessions.On(Scenario.CreateRandom(5));
        using var audio = new GameAudio(manager);
        audio.Bind(session);
        bool incoming = false;
        session.IncomingStarted += _ => incoming = true;
        session.Fire();
        // At most 2000 ticks of 0.02 s, 40 s of game time, for the shell to start coming in.
        for (int tick = 0; tick < 2000 && !incoming; tick++) session.Update(0.02f);

        // The player is listed before CreatePlayer blocks, so this sees it while it is still held.
        manager.WaitFor(players => players.Any(p => p.IsWhistle));
        session.NewScenario();
        manager.WhistleHold.Set();
        // Once released, the whistle must end up both played and stopped.
        manager.WaitFor(players => players.Any(p => p.IsWhistle && p.Played && p.Stopped));
    }

    [Fact]
    public async Task TheTargetPictureGivesWayToRubbleWhenDestroyed()
    {
        await TargetArt.InitializeAsync();
        Assert.Null(TargetArt.Get(TargetKind.Building));
        // Every kind after the first in TargetKindInfo.All has a picture.
        Assert.All(TargetKindInfo.All.Skip(1), info => Assert.NotNull(TargetArt.Get(info.Kind)));

        var session = new GameSession { RandomTarget = false, SelectedTarget = TargetKind.RubberDuck };
        session.RefreshRoundTarget();
        var duck = new SKColor(242, 197, 0);
        Assert.Equal(duck, PixelAboveTarget(session));
        session.Target.Destroyed = true;
        Assert.NotEqual(duck, PixelAboveTarget(session));
    }

    /// <summary>The pixel 10 m above the target's base, where its picture stands.</summary>
    static SKColor PixelAboveTarget(GameSession session)
    {
        var info = new SKImageInfo(840, 480);
        using var bitmap = new SKBitmap(info);
        using var canvas = new SKCanvas(bitmap);
        using var renderer = new GameRenderer();
        renderer.Draw(canvas, info, session, 0f);
        // The renderer draws y-up in metres: 4 px padding, then the same scale on both axes.
        float scale = (info.Width - 8f) / session.Scenario.Terrain.WorldWidth;
        var target = session.Target.Position;
        // With scale 2, a target at x 380 and y 30 gives pixel x 4 + 760 = 764 and y 480 − 8 − 80
        // = 392, counted down from the top.
        return bitmap.GetPixel((int)(4f + target.X * scale), (int)(info.Height - 8f - (target.Y + 10f) * scale));
    }

    /// <summary>Records the players that GameAudio makes, and what it does with them.</summary>
    sealed class RecordingAudioManager : IAudioManager
    {
        /// <summary>
        /// Cues differ in length, as the WAV test shows, so the whistle is recognised by its stream
        /// length alone.
        /// </summary>
        static readonly int WhistleLength = ProceduralSfx.IncomingWhistleWav().Length;
        readonly List<Player> _players = [];

        /// <summary>When set, a whistle's player is not handed back until this is signalled.</summary>
        public ManualResetEventSlim? WhistleHold { get; init; }

        public List<Player> Players
        {
            // A copy taken under the lock, so callers can read it while players are still being
            // added.
            get { lock (_players) return [.. _players]; }
        }

        public IAudioPlayer CreatePlayer(Stream audioStream)
        {
            var player = new Player(audioStream.Length == WhistleLength);
            lock (_players) _players.Add(player);
            if (player.IsWhistle) WhistleHold?.Wait();
            return player;
        }

        public void WaitFor(Func<List<Player>, bool> condition)
        {
            // Up to 200 checks 10 ms apart, about 2 s, then one assert so a timeout fails the
            // test.
            for (int i = 0; i < 200 && !condition(Players); i++) Thread.Sleep(10);
            Assert.True(condition(Players));
        }
    }

    sealed class Player(bool isWhistle) : IAudioPlayer
    {
        public bool IsWhistle { get; } = isWhistle;
        public bool Played { get; private set; }
        public bool Stopped { get; private set; }
        public double Volume { get; set; }
        public bool Loop { get; set; }
        /// <summary>
        /// Never raised: handlers are dropped, so a player never reports its end.
        /// </summary>
        public event EventHandler? PlaybackEnded { add { } remove { } }
        public void Play() => Played = true;
        public void Stop() => Stopped = true;
        public void Dispose() { }
    }
}
