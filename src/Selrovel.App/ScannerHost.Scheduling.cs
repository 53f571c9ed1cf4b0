using System.Collections.Frozen;

using Selrovel.Audio;
using Selrovel.Engine;
using Selrovel.Ui.Frames;
using Selrovel.Ui.State;

using Microsoft.Extensions.Hosting;

namespace Selrovel.App;

public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
   /// <summary>Lays the screens before every browser watching: the
   /// channels of each screen, which receiver records which screen,
   /// and the channels not scanned.</summary>
   private void PublishLayout()
   {
      var names = _names;

      LayoutChannel ToLayout(ScanChannel channel) =>
         new(channel.FrequencyHz, channel.BandwidthHz, channel.RangeName,
            names.GetValueOrDefault(channel.FrequencyHz));

      IReadOnlyList<IReadOnlyList<LayoutChannel>> screens =
         [.. _planScreens.Select<Screen, IReadOnlyList<LayoutChannel>>(
            screen => [.. screen.Channels.Select(ToLayout)])];

      IReadOnlyList<LayoutChannel> notScanned = [.. _notScanned.Select(ToLayout)];

      _hub.SetLayout(ScanLayout.Create(screens, _receiverOfScreen, notScanned));
   }

   /// <summary>Opens the audio device, where none is open and sound is
   /// configured. Where the device cannot be had, it is looked for
   /// again every <see cref="AudioRetryEvery"/>.</summary>
   private void OpenAudio()
   {
      if (_output is not null || _options.Audio is null)
      {
         return;
      }

      IAudioOutput? output = null;

      try
      {
         var sound = SoundOptions(_options.Audio);
         var open = _options.OpenAudioOutput;

         output = open is null ? new AudioOutput(Mixer, sound) : open(Mixer, sound);

         // The handler captures this output, so a Lost raised by an output already closed or
         // replaced is dropped in OnAudioLost by the reference check.
         output.Lost += () => Conduct(() => OnAudioLost(output));
         output.Start();

         _output = output;
         _audioUnavailable = false;

         // Retries end as soon as a device is open, so a working output is never reopened by the
         // timer.
         StopAudioRetries();
      }
      catch (AudioDeviceException exception)
      {
         LogNoAudio(exception);

         // A device that opened but failed to start is let go here, so each retry begins with no
         // half-open output.
         output?.Dispose();

         _audioUnavailable = true;

         // The timer is made only once while the device stays missing; repeated failures reuse it
         // instead of stacking timers. Sound playing stays unavailable until a retry opens the
         // device.
         _audioRetry ??= _time.CreateTimer(_ => Conduct(RetryAudio), null, AudioRetryEvery, AudioRetryEvery);
      }
   }

   /// <summary>Closes a device that went away and looks for it again.</summary>
   private void OnAudioLost(IAudioOutput lost)
   {
      // Only the output now open may close audio; a late Lost from a replaced or disposed output
      // would otherwise tear down a working device.
      if (!ReferenceEquals(_output, lost))
      {
         return;
      }

      LogAudioLost();
      CloseAudio();

      _audioUnavailable = true;

      OpenAudio();
      PublishState();
   }

   /// <summary>Looks for the audio device again, as long as anything
   /// wants sound: scanning, or a replay.</summary>
   private void RetryAudio()
   {
      // Nothing wants sound, so the timer is dropped rather than left firing; OpenAudio starts it
      // again on the next failure.
      if (!_wantScanning && _replay.FrequencyHz is null)
      {
         StopAudioRetries();
         return;
      }

      OpenAudio();

      if (_output is not null)
      {
         PublishState();
      }
   }

   private void StopAudioRetries()
   {
      _audioRetry?.Dispose();
      _audioRetry = null;
   }

   private void CloseAudio()
   {
      StopAudioRetries();

      _output?.Dispose();
      _output = null;
   }

   /// <summary>Hands the screens of busy or stopped tuners to free ones,
   /// and gives a borrowed screen back to its own tuner once that one
   /// is free.</summary>
   private void Schedule()
   {
      var lanes = _lanes;

      ForgetYesterday();

      using Lock.Scope _ = _scheduleGate.EnterScope();

      SkipWhenEveryoneIsHeld(lanes);

      // Sharing applies only when the tuners are pooled and there are screens to share.
      if (!_pooled || _ownerOfScreen.Length == 0)
      {
         return;
      }

      var heldScreen = lanes.Select(lane => lane.HeldScreen).ToArray();
      var available = lanes.Select(lane => lane.IsStarted).ToArray();

      var free = Enumerable.Range(0, lanes.Length)
         .Select(i => available[i] && heldScreen[i] < 0).ToArray();

      if (!free.Any(isFree => isFree))
      {
         return;
      }

      var unheard = new List<int>();

      for (var screen = 0; screen < _ownerOfScreen.Length; screen++)
      {
         var owner = _ownerOfScreen[screen];
         var home = _homeOfScreen[screen];

         // Pinned screens and screens being recorded never change owner.
         if (_pinnedScreen[screen])
         {
            continue;
         }

         if (screen < _recordedScreen.Length && _recordedScreen[screen] >= 0)
         {
            continue;
         }

         // A borrowed screen goes back to its home tuner once that tuner is free, unless the
         // borrower is holding that very screen right now.
         if (owner != home && free[home] && heldScreen[owner] != screen)
         {
            _ownerOfScreen[screen] = home;

            continue;
         }

         // A screen goes unheard when its owner is stopped, or is held on another screen and not
         // free.
         if (!available[owner]
            || (heldScreen[owner] >= 0 && heldScreen[owner] != screen && !free[owner]))
         {
            unheard.Add(screen);
         }
      }

      var freeLanes = Enumerable.Range(0, lanes.Length).Where(i => free[i]).ToArray();

      for (var at = 0; at < unheard.Count; at++)
      {
         // Unheard screens are dealt round the free tuners in turn: with screens 2, 5 and 7
         // unheard and tuners 0 and 3 free, 2 and 7 go to tuner 0 and 5 to tuner 3. At least one
         // tuner is free here, so the modulo never divides by zero.
         _ownerOfScreen[unheard[at]] = freeLanes[at % freeLanes.Length];
      }

      for (var i = 0; i < lanes.Length; i++)
      {
         var heldHere = Enumerable.Range(0, _ownerOfScreen.Length)
            .Select(screen => _ownerOfScreen[screen] == i).ToArray();

         // Every lane is told its full set of screens, so a screen taken back is also dropped from
         // the borrower.
         lanes[i].Assign(heldHere);
      }
   }

   /// <summary>Where every started tuner is holding a screen, sets the
   /// one held longest to skip on after the configured seconds; every
   /// other tuner waits.</summary>
   private void SkipWhenEveryoneIsHeld(Lane[] lanes)
   {
      var longest = (Lane?)null;
      var started = 0;

      foreach (var lane in lanes)
      {
         if (!lane.IsStarted)
         {
            continue;
         }

         started++;

         // One free tuner means none needs to be moved on.
         if (lane.HeldScreen < 0)
         {
            // Clearing and stopping here means that, with any started tuner free, no tuner is set
            // to skip.
            longest = null;
            break;
         }

         if (longest is null || lane.HeldFor > longest.HeldFor)
         {
            longest = lane;
         }
      }

      if (!_allHeldSkipOn || started == 0)
      {
         longest = null;
      }

      var skipIn = TimeSpan.FromSeconds(_allHeldSkipSeconds);

      foreach (var lane in lanes)
      {
         // Every other lane is set to null so an earlier auto-skip does not linger on a tuner no
         // longer held longest.
         lane.SetAutoSkip(ReferenceEquals(lane, longest) ? skipIn : null);
      }
   }

   /// <summary>What a new tuner is told: every signal set aside, why
   /// and how strong it was, and the signals let in.</summary>
   private (IReadOnlyList<(long FrequencyHz, SetAsideReason Reason, float SnrDb)> SetAsideReasons,
            IReadOnlyList<long> LetIn) ForANewScanner()
   {
      lock (_scheduleGate)
      {
         return (_setAside.Values
               .Select(aside => (aside.FrequencyHz, ReasonOf(aside.Reason),
                  _setAsideSnr.GetValueOrDefault(aside.FrequencyHz)))
               .ToArray(),
            [.. _letIn]);
      }
   }

   private static SetAsideReason ReasonOf(string why) => why switch
   {
      "nothingSaid" => SetAsideReason.NothingSaid,
      "nothingSent" => SetAsideReason.NothingSent,
      "keepsOpening" => SetAsideReason.KeepsOpening,
      "comb" => SetAsideReason.Comb,
      _ => SetAsideReason.SteadyCarrier
   };

   /// <summary>Records a refused signal and tells every other lane of
   /// it, together with every channel that a comb among the set-aside
   /// signals takes in.</summary>
   private void NoteSetAside(SetAsideView aside, SetAsideReason reason, float snrDb, Lane? from)
   {
      List<(long Frequency, float Strength)>? swept = null;

      lock (_scheduleGate)
      {
         // Saved channels are never set aside, and a frequency already set aside is neither
         // recorded nor passed on again.
         if (_savedFrequencies.Contains(aside.FrequencyHz)
            || !_setAside.TryAdd(aside.FrequencyHz, aside))
         {
            return;
         }

         _setAsideSnr[aside.FrequencyHz] = snrDb;

         // The comb is looked for only after the new signal is in the table, so it can complete a
         // comb.
         swept = RecogniseComb(from);

         _setAsideView = [.. _setAside.Values.OrderBy(each => each.FrequencyHz)];
      }

      // Lanes are told after the gate is released; the new signal skips its own lane, but comb
      // channels go to every lane.
      foreach (var lane in _lanes)
      {
         if (!ReferenceEquals(lane, from))
         {
            lane.SetAsideToo(aside.FrequencyHz, reason, snrDb);
         }

         if (swept is not null)
         {
            foreach (var (frequencyHz, strength) in swept)
            {
               lane.SetAsideToo(frequencyHz, SetAsideReason.Comb, strength);
            }
         }
      }
   }

   /// <summary>Looks for a harmonic comb among the signals set aside,
   /// marks its members, and sets aside the scanned channels that fall
   /// on it; returns those channels, or <see langword="null"/> when no
   /// comb was found.</summary>
   private List<(long Frequency, float Strength)>? RecogniseComb(Lane? from)
   {
      var channels = _scannedChannels;

      // The bandwidth of each scanned channel; 12.5 kHz where none is known.
      var widthOf = new Dictionary<long, int>();

      foreach (var channel in channels)
      {
         widthOf.TryAdd(channel.FrequencyHz, channel.BandwidthHz);
      }

      var frequencies = _setAside.Keys.ToArray();

      // The match tolerance is half the widest bandwidth among the set-aside signals, 12.5 kHz
      // standing in for unknown widths: with widths of 12.5 and 25 kHz it is 12.5 kHz.
      var reach = frequencies.Length == 0
         ? 0.0
         : frequencies.Max(hz => widthOf.GetValueOrDefault(hz, 12500)) / 2.0;

      var comb = CarrierComb.Find(frequencies, reach);

      if (comb is null)
      {
         return null;
      }

      _comb = comb;

      var spacing = (long)Math.Round(comb.SpacingHz);

      foreach (var member in comb.Members)
      {
         // Members already in the table are relabelled as part of the comb, keeping their other
         // fields.
         _setAside[member] = _setAside[member] with
         {
            Reason = "comb",
            SpacingHz = spacing
         };
      }

      // The median strength of the comb's members, given to each channel it takes in.
      var strengths = comb.Members.Select(member => _setAsideSnr.GetValueOrDefault(member)).Order().ToArray();
      // The upper median for an even count: strengths 3, 6, 9, 12 give 9.
      var strength = strengths[strengths.Length / 2];
      List<(long FrequencyHz, float Strength)>? set = null;
      var setAt = _time.GetLocalNow();

      // The scanned channels on the comb go with it, unless already set
      // aside, heard now, or let in.
      foreach (var channel in channels)
      {
         // Channels already set aside, heard now, saved or let in are left as they are; a channel joins
         // only if the comb lies within half its bandwidth.
         if (_setAside.ContainsKey(channel.FrequencyHz)
            || _lockedView.Contains(channel.FrequencyHz)
            || _savedFrequencies.Contains(channel.FrequencyHz)
            || _letIn.Contains(channel.FrequencyHz)
            || !comb.Holds(channel.FrequencyHz, channel.BandwidthHz / 2.0))
         {
            continue;
         }

         _setAside[channel.FrequencyHz] = new(channel.FrequencyHz,
            _names.GetValueOrDefault(channel.FrequencyHz), channel.RangeName,
            from.Index, setAt, "comb") { SpacingHz = spacing };

         _setAsideSnr[channel.FrequencyHz] = strength;

         (set ??= []).Add((channel.FrequencyHz, strength));
      }

      return set;
   }

   /// <summary>Takes a signal off the set-aside list and tells every
   /// other lane it is let in again.</summary>
   private void NoteLetIn(long frequencyHz, Lane from)
   {
      lock (_scheduleGate)
      {
         // A frequency not set aside is ignored, so other lanes are never told of it.
         if (!_setAside.Remove(frequencyHz))
         {
            return;
         }

         _setAsideSnr.Remove(frequencyHz);

         _setAsideView = [.. _setAside.Values.OrderBy(each => each.FrequencyHz)];
      }

      foreach (var lane in _lanes)
      {
         if (!ReferenceEquals(lane, from))
         {
            lane.ReadmitToo(frequencyHz);
         }
      }
   }

   /// <summary>Records, for every screen, that a tuner has been all
   /// the way round it.</summary>
   private void MarkAllMeasured(Lane lane)
   {
      lock (_scheduleGate)
      {
         Array.Fill(_measuredAtScreen, lane.SignalTime);
         Array.Fill(_measuredByScreen, lane);
      }
   }

   /// <summary>Records that a lane has just measured a screen.</summary>
   private void NoteMeasured(int screen, Lane lane)
   {
      lock (_scheduleGate)
      {
         // A screen beyond the current table is ignored, so a lane still on a plan of more screens
         // cannot write past its end.
         if (screen < _measuredAtScreen.Length)
         {
            _measuredAtScreen[screen] = lane.SignalTime;
            _measuredByScreen[screen] = lane;
         }
      }
   }

   /// <summary>Publishes, where it changed, which screens nobody has
   /// measured lately.</summary>
   private void SayWhatIsWatched(bool stopping = false)
   {
      lock (_scheduleGate)
      {
         var changed = false;

         for (var screen = 0; screen < _watchScratchScreen.Length; screen++)
         {
            var lane = _measuredByScreen[screen];

            // Unwatched once the lane that last measured it stopped
            // scanning, or has not measured it for too long.
            _watchScratchScreen[screen] = !stopping && lane is not null
               && (!lane.IsScanning
                  || lane.SignalTime - _measuredAtScreen[screen] > NotWatchedAfter);

            changed |= _watchScratchScreen[screen] != _notWatchedScreen[screen];
         }

         // Browsers hear only of changes; the scratch array keeps the published one intact until
         // then.
         if (changed)
         {
            _watchScratchScreen.CopyTo(_notWatchedScreen, 0);

            _hub.PublishWatch(0, _notWatchedScreen);
         }
      }
   }

   /// <summary>Whether this lane keeps the tick: the first lane that is
   /// scanning with tunings under way.</summary>
   private bool KeepsTheTick(Lane lane)
   {
      foreach (var other in _lanes)
      {
         // Only the first lane scanning with tunings under way keeps the tick, so exactly one lane
         // does at a time, or none.
         if (other.IsScanning && other.TuningsNow > 0)
         {
            return ReferenceEquals(other, lane);
         }
      }

      return false;
   }

   private void PublishState() => _state.Update(Snapshot());
}
