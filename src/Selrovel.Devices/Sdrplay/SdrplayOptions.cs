/*
 * Holds device settings as an immutable record of timings, retry counts and hooks, each with a
 * default, so callers override only what they need through an initializer or a with-expression.
 */
namespace Selrovel.Devices.Sdrplay;
   using System;
   using System.Threading;
   using Selrovel.Devices;
   
   public sealed record SdrplayOptions
   {
       public TimeSpan BufferTime { get; init; } = ReceiverRing.DefaultTime;
       public int? BufferSamples { get; init; }
       public TimeSpan ReadTimeout { get; init; } = TimeSpan.FromSeconds(5);
       public int UpdateTries { get; init; } = 10;
       public TimeSpan UpdateRetryWait { get; init; } = TimeSpan.FromMilliseconds(20);
       public TimeSpan WarmUp { get; init; } = TimeSpan.FromSeconds(3);
       public int InitTries { get; init; } = 3;
       public TimeSpan InitRetryWait { get; init; } = TimeSpan.FromSeconds(1);
       /// <summary>
       /// Clock and sleeping are supplied as values so callers can replace real time; the defaults
       /// are the system clock and a blocking Thread.Sleep.
       /// </summary>
       public TimeProvider Time { get; init; } = TimeProvider.System;
       public Action<TimeSpan> Wait { get; init; } = Thread.Sleep;
       /// <summary>
       /// Unlike the init-only members, this and the next two have public setters and can change
       /// after construction; Trace defaults to null.
       /// </summary>
       public Action<string>? Trace { get; set; }
       public bool DisableHeartbeat { get; set; }
       public int DebugLevel { get; set; }
       public TimeSpan RestartAfter { get; init; } = TimeSpan.FromSeconds(1);
       public int RestartTries { get; init; } = 3;
       public TimeSpan ListingWait { get; init; } = TimeSpan.FromSeconds(30);
       public TimeSpan ListingPoll { get; init; } = TimeSpan.FromSeconds(1);

       public TimeSpan RateEvery { get; init; } = TimeSpan.FromSeconds(30);
   }
