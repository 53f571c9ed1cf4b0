using Selrovel.Dsp.Digital;
using Selrovel.Dsp.Digital.Dmr;
using Selrovel.Engine;
using Selrovel.Simulation;
using Selrovel.Simulation.Digital;

namespace Selrovel.Tests;

/// <summary>The digital modes, through the engine: a simulated receiver hears one mode's emitter, the scanner
/// opens a VFO on it with digital decoding on, and the VFO says which mode it is and what the call carries.</summary>
public class DigitalTests
{
    private const long CentreHz = 446_000_000;
    private const long ChannelHz = 446_050_000;

    private sealed class Sink : IScannerSink;

    /// <summary>Scans one channel of a scene for a few seconds of signal and returns the VFOs open at the end;
    /// <paramref name="hold"/> holds one on the channel from the start, as going to a frequency does.</summary>
    private static IReadOnlyList<Vfo> Scan(RfScene scene, int bandwidthHz, bool hold = false)
    {
        var receiver = new SimulatedReceiver(scene, new SimulatedReceiverOptions
        {
            InitialCenterFrequencyHz = CentreHz,
            InitialSampleRateHz = 250_000,
        });
        var channel = new ScanChannel(ChannelHz, bandwidthHz, Modulation.Nfm, "test") { Name = "test" };
        using var scanner = new Scanner(receiver, [new Screen(CentreHz, [channel])],
            new ScannerSettings { Digital = true, MaxVfos = 1 }, new Sink(), ownsReceiver: true);
        if (hold)
        {
            // The first step starts the receiver streaming, which going to a frequency needs.
            scanner.Step();
            scanner.GoTo(ChannelHz);
        }

        scanner.RunFor(TimeSpan.FromSeconds(4));
        return scanner.ActiveVfos.ToList();
    }

    private static FourLevelFskEmitter Fsk(int symbolRate, double outerDeviationHz, sbyte[] symbols) =>
        new(ChannelHz, -40, symbolRate, outerDeviationHz, symbols);

    [Theory]
    [InlineData(DigitalProtocol.Dmr)]
    [InlineData(DigitalProtocol.P25)]
    [InlineData(DigitalProtocol.Nxdn)]
    [InlineData(DigitalProtocol.Dpmr)]
    [InlineData(DigitalProtocol.M17)]
    [InlineData(DigitalProtocol.DStar)]
    [InlineData(DigitalProtocol.Tetra)]
    public void A_mode_on_the_air_is_identified_and_its_call_decoded(DigitalProtocol protocol)
    {
        var lc = DmrFrames.VoiceLc(group: true, destination: 2350, source: 2351234);
        Emitter emitter = protocol switch
        {
            DigitalProtocol.Dmr => Fsk(4800, 1944,
                DmrFrames.Transmission(lc, 16, [lc, .. DmrFrames.AliasLcs("PA3XYZ Jan")], colourCode: 7)),
            DigitalProtocol.P25 => Fsk(4800, 1800,
                P25Frames.Message(0x293, P25Frames.LinkControl(group: true, 4321, 998877), 4, 4321)),
            DigitalProtocol.Nxdn => Fsk(2400, 1050,
                NxdnFrames.Transmission("NXDN 4800 FSW", ran: 12, group: true, destination: 321, source: 654, superframes: 6)),
            DigitalProtocol.Dpmr => Fsk(2400, 1050, DpmrFrames.Transmission(called: 2345, calling: 6789, superframes: 6)),
            DigitalProtocol.M17 => Fsk(4800, 2400, M17Frames.Transmission("ALL", "W1AW", frames: 50)),
            DigitalProtocol.DStar => Fsk(4800, 1200, DStarFrames.Transmission("W1AW", "ID51", frames: 84)),
            _ => new TetraEmitter(ChannelHz, -40, TetraFrames.Transmission(mcc: 262, mnc: 1, colourCode: 5, slots: 200)),
        };

        var vfo = Assert.Single(Scan(new RfScene([emitter], -80) { Seed = 3 },
            protocol == DigitalProtocol.Tetra ? 25_000 : 12_500));

        Assert.Equal(protocol, vfo.Protocol);
        switch (protocol)
        {
            case DigitalProtocol.Dmr:
                Assert.Equal((true, 2350, 2351234), (vfo.DmrCall!.Value.Group, vfo.DmrCall.Value.Destination, vfo.DmrCall.Value.Source));
                Assert.Equal(7, vfo.DmrColourCode);
                Assert.Equal("PA3XYZ Jan", vfo.DmrAlias);
                break;
            case DigitalProtocol.P25:
                Assert.Equal((0x293, true, 4321, 998877), (vfo.P25Call!.Value.Nac, vfo.P25Call.Value.Group, vfo.P25Call.Value.Destination, vfo.P25Call.Value.Source));
                break;
            case DigitalProtocol.Nxdn:
                Assert.Equal((12, true, 321, 654), (vfo.NxdnCall!.Value.Ran, vfo.NxdnCall.Value.Group, vfo.NxdnCall.Value.Destination, vfo.NxdnCall.Value.Source));
                break;
            case DigitalProtocol.Dpmr:
                Assert.Equal((2345, 6789), (vfo.DpmrCall!.Value.Called, vfo.DpmrCall.Value.Calling));
                break;
            case DigitalProtocol.M17:
                Assert.Equal(("ALL", "W1AW"), (vfo.M17Call!.Value.Destination, vfo.M17Call.Value.Source));
                break;
            case DigitalProtocol.DStar:
                Assert.Equal(("W1AW", "ID51", "CQCQCQ"), (vfo.DStarCall!.Value.Own, vfo.DStarCall.Value.Suffix, vfo.DStarCall.Value.Companion));
                break;
            default:
                Assert.Equal((262, 1, 5), (vfo.TetraCell!.Value.Mcc, vfo.TetraCell.Value.Mnc, vfo.TetraCell.Value.ColourCode));
                break;
        }
    }

    [Fact]
    public void Noise_alone_identifies_nothing()
    {
        // A VFO held on a quiet channel is demodulated all the same, so the identifier is handed the
        // discriminated noise.
        var vfo = Assert.Single(Scan(new RfScene([], -80) { Seed = 5 }, 12_500, hold: true));

        Assert.Null(vfo.Protocol);
    }
}
