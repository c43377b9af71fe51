/*
 * Locks the session until a way back in is used. Lock starts the input block and shows one overlay
 * per screen, and it records each blocked input and each wrong PIN as an intrusion for the
 * session. Events from InputLock are passed to the dispatcher captured at construction, so the
 * handlers change the shared state on that thread. Unlock can come from the shortcut, the PIN, the
 * auto-unlock timer or a trusted USB key. It saves the session's intrusions into the settings and
 * raises Unlocked with them, the time spent locked and what unlocked it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace EldeRa;

public sealed class LockController
{
    private readonly Settings s;
    private readonly Dispatcher ui;
    private readonly InputLock input = new();
    private readonly List<LockOverlay> overlays = new();
    private readonly List<Intrusion> session = new();
    /// <summary>
    /// Used only to work out how long the lock lasted, which is passed to Unlocked.
    /// </summary>
    private DateTime lockedAt;
    private int wrongPins;
    /// <summary>
    /// PIN entries made before this moment are turned away without being checked.
    /// </summary>
    private DateTime pinBlockedUntil;
    private DispatcherTimer? autoUnlock, idleTimer;
    /// <summary>
    /// Records whether a trusted key was present at the last check, so DevicesChanged can tell a
    /// removed key from any other device change.
    /// </summary>
    private bool keyWasIn;

    public bool Locked { get; private set; }
    public event Action? StateChanged;
    public event Action<IReadOnlyList<Intrusion>, TimeSpan, string>? Unlocked;
    public event Action<string>? Problem;

    public LockController(Settings settings)
    {
        s = settings;
        // The constructor must run on the UI thread, because every event handler below is sent
        // back to this dispatcher with BeginInvoke.
        ui = Dispatcher.CurrentDispatcher;
        input.Intruded += k => ui.BeginInvoke(() => OnIntrusion(k));
        input.ShortcutPressed += () => ui.BeginInvoke(() => Unlock("the shortcut"));
        input.PinChanged += n => ui.BeginInvoke(() => overlays.ForEach(o => o.SetPinDots(n)));
        input.PinEntered += p => ui.BeginInvoke(() => OnPin(p));
        ApplySettings();
        // Note which key (if any) is plugged in right now - so that pulling it out later is noticed.
        // The result is written on the UI thread, like DevicesChanged's.
        _ = Task.Run(() => UsbKey.FindTrusted(s.UsbKeys) is not null).ContinueWith(r => ui.BeginInvoke(() => keyWasIn = r.Result));
    }

    public void ApplySettings()
    {
        input.Shortcut = s.Shortcut;
        input.ShortcutUnlocks = !s.StrictUnlock;
        input.LetPointerMove = s.LetPointerMove;
        // The idle timer is rebuilt on each call, so changed settings apply at once, and a value
        // of zero or less turns it off.
        idleTimer?.Stop();
        idleTimer = null;
        if (s.AutoLockIdleMinutes > 0)
        {
            // The check runs every 20 s, so locking can start up to 20 s late. For example, 5
            // minutes gives 300,000 ms, and the long literal keeps that product in 64 bits.
            idleTimer = new DispatcherTimer(TimeSpan.FromSeconds(20), DispatcherPriority.Background,
                (_, _) => { if (!Locked && Native.IdleMs() >= s.AutoLockIdleMinutes * 60_000L) Lock("idle"); }, ui);
            idleTimer.Start();
        }
    }

    public bool CanLock(out string why)
    {
        // An empty reason means locking is allowed. The PIN is checked first, so a missing PIN is
        // the reason reported.
        why = !s.HasPin ? "Set a PIN first (Settings) - it is the way back in when everything else fails."
            : !s.Shortcut.Valid ? "Choose a shortcut first (Settings)."
            : "";
        return why.Length == 0;
    }

    public void Lock(string by = "shortcut")
    {
        if (Locked) return;
        if (!CanLock(out var why)) { Problem?.Invoke(why); return; }
        // The input block starts before any state changes, so if it fails the controller stays
        // unlocked and Problem reports the message.
        try { input.Start(); }
        catch (Exception ex) { Problem?.Invoke(ex.Message); return; }

        Locked = true;
        lockedAt = DateTime.Now;
        session.Clear();
        wrongPins = 0;
        s.TotalLocks++;

        // Other screens sort with key 0 and the primary with key 1, so the primary overlay is
        // created and shown last.
        var screens = Forms.Screen.AllScreens.OrderBy(x => x.Primary ? 1 : 0);
        foreach (var scr in screens)
        {
            var o = new LockOverlay(s, scr, scr.Primary);
            overlays.Add(o);
            o.Show();
        }
        var main = overlays.LastOrDefault(); // primary sits on top
        if (main is not null)
        {
            main.Activate();
            Native.SetForegroundWindow(new WindowInteropHelper(main).Handle);
        }

        if (s.Sound) Theme.PlayLock();

        if (s.AutoUnlockMinutes > 0)
        {
            // The timer is stopped and dropped in Unlock, so it fires at most once for each lock.
            autoUnlock = new DispatcherTimer(TimeSpan.FromMinutes(s.AutoUnlockMinutes), DispatcherPriority.Send, (_, _) => Unlock("the timer"), ui);
            autoUnlock.Start();
        }
        StateChanged?.Invoke();
    }

    public void Unlock(string by)
    {
        if (!Locked) return;
        // Locked is cleared first, so any later unlock request from the timer, PIN or key returns
        // early.
        Locked = false;
        autoUnlock?.Stop();
        autoUnlock = null;
        input.Stop();
        if (s.Sound) Theme.PlayUnlock();

        // The list is copied so it can be cleared at once, and each overlay is closed by the
        // callback it is given once its Outro finishes.
        var closing = overlays.ToList();
        overlays.Clear();
        foreach (var o in closing) o.Outro(o.Close);

        // Save the session.
        s.TotalIntrusions += session.Count;
        // Newest intrusions go first (session holds them oldest-first); the kept history is capped at 200 entries.
        s.LastIntrusions = Enumerable.Reverse(session).Concat(s.LastIntrusions).Take(200).ToList();
        // A failed save is ignored, so the unlock still completes and both events are raised.
        try { s.Save(); } catch { }

        StateChanged?.Invoke();
        // The listeners get a copy, because the next Lock clears the session.
        Unlocked?.Invoke(session.ToList(), DateTime.Now - lockedAt, by);
    }

    private void OnIntrusion(string kind)
    {
        if (!Locked) return;
        session.Add(new Intrusion { At = DateTime.Now, Kind = kind });
        var play = false;
        // The sound plays at most once for each intrusion, and only when at least one overlay's
        // React returned true.
        foreach (var o in overlays) { o.SetTries(session.Count); play |= o.React(null); }
        if (play && s.Sound) Theme.PlayNana();
    }

    private void OnPin(string pin)
    {
        if (!Locked) return;
        overlays.ForEach(o => o.SetPinDots(0));
        if (DateTime.Now < pinBlockedUntil)
        {
            // The wait is rounded up, so 12.3 s left shows as 13 s.
            var wait = (int)Math.Ceiling((pinBlockedUntil - DateTime.Now).TotalSeconds);
            overlays.ForEach(o => o.React($"⏳  Wait {wait} s"));
            return;
        }
        // The hash check runs off the UI thread. PinChecked tests Locked again because an unlock
        // may happen while the check is running.
        _ = Task.Run(() => s.CheckPin(pin)).ContinueWith(r => ui.BeginInvoke(() => PinChecked(r.Result)));
    }

    private void PinChecked(bool right)
    {
        if (!Locked) return;
        if (right) { Unlock("the PIN"); return; }
        wrongPins++;
        session.Add(new Intrusion { At = DateTime.Now, Kind = "pin" });
        // The fifth wrong PIN blocks entry for 30 s, the sixth for 60 s and the seventh for 120 s.
        // From the eleventh onward the block stays at 30·64 = 1920 s, and the count resets only on
        // the next Lock.
        if (wrongPins >= 5) pinBlockedUntil = DateTime.Now.AddSeconds(30 * Math.Pow(2, Math.Min(6, wrongPins - 5)));
        foreach (var o in overlays) { o.SetTries(session.Count); o.React("🔢  Wrong PIN"); }
        if (s.Sound) Theme.PlayNana();
    }

    /// <summary>Shows the overlay for a few seconds without really locking - so that you can see it.</summary>
    public void Preview()
    {
        // A preview is refused while locked or while a preview's overlays are still showing.
        if (Locked || overlays.Count > 0) return;
        foreach (var scr in Forms.Screen.AllScreens)
        {
            var o = new LockOverlay(s, scr, false);
            overlays.Add(o);
            o.Show();
        }
        // A lock may start before the preview ends and add its own overlays to the list.
        var shown = overlays.ToList();
        if (s.Sound) Theme.PlayLock();
        var step = 0;
        var t = new DispatcherTimer(DispatcherPriority.Send, ui) { Interval = TimeSpan.FromMilliseconds(2200) };
        t.Tick += (_, _) =>
        {
            // The first two ticks show 1 and then 2 tries, and the third tick, 6.6 s after the
            // start, closes the preview.
            if (step++ < 2)
            {
                foreach (var o in shown) { o.SetTries(step); o.React(null); }
                if (s.Sound) Theme.PlayNana();
            }
            else
            {
                t.Stop();
                // Only the preview's overlays that an unlock has not already closed.
                var doomed = shown.Where(overlays.Remove).ToList();
                foreach (var o in doomed) o.Outro(o.Close);
                if (s.Sound) Theme.PlayUnlock();
            }
        };
        t.Start();
    }

    public void DevicesChanged()
    {
        _ = Task.Run(() =>
        {
            var key = UsbKey.FindTrusted(s.UsbKeys);
            ui.BeginInvoke(() =>
            {
                // Locking happens only when the key goes from present to absent while the session
                // is unlocked.
                var wasIn = keyWasIn;
                keyWasIn = key is not null;
                if (key is not null && Locked && s.UnlockWithKey)
                    Unlock("the USB key " + key.Name);
                else if (key is null && wasIn && !Locked && s.LockWhenKeyPulled)
                    Lock("key pulled");
            });
        });
    }
}
