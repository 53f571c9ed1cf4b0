using System.Globalization;
using System.Text.RegularExpressions;
using Selrovel.Licensing;
using Selrovel.Ui.Components;
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;

namespace Selrovel.Ui.Pages;

public partial class Home : ComponentBase, IDisposable
{
	private async Task CopyReport(string text)
	{
		try
		{
			await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
		}
		catch (JSException)
		{
			// _reportCopied keeps its previous value on failure; only the failure flag is raised.
			_reportCopyFailed = true;
			return;
		}

		// A success clears any earlier failure, so the two flags never both report the latest
		// attempt.
		_reportCopyFailed = false;
		_reportCopied = true;
	}

	private void StartReport()
	{
		Control.StartReport();
		_reportOpen = true;
	}

	private void ReportReceiver(ReceiverView failed)
	{
		Control.ReportReceiverProblem(failed.Index);
		_reportOpen = true;
	}

	// The receiver problems the page can offer a fix for.
	private static bool HasAKnownFix(ReceiverView failed) =>
		failed.Problem is "libraryMissing" or "notFound" or "inUse" or "portTaken"
			or "serviceNotRunning" or "startRefused";

	/// <summary>
	/// Runs on a pool thread so the page is not held while the service call works.
	/// </summary>
	private Task StartSdrplayService() => Task.Run(() => Control.StartSdrplayService());

	private Task RestartSdrplayService() => Task.Run(() => Control.RestartSdrplayService());

	// The settings side panel and the help one are never open together, so a
	// screen reader does not hear two titled regions at once (WCAG 4.1.2).
	private async Task OpenSettings()
	{
		await _help.CloseQuietlyAsync();
		await _settings.OpenAsync(true);
	}

	private async Task ToggleSettings()
	{
		await _help.CloseQuietlyAsync();
		await _settings.ToggleAsync();
	}

	private async Task ToggleHelp()
	{
		await _settings.CloseQuietlyAsync();
		await _help.ToggleAsync();
	}

	private async Task OpenHelp(bool takeFocus = true)
	{
		await _settings.CloseQuietlyAsync();
		await _help.OpenAsync(takeFocus);
	}

	// The guide, on demand: close help, ask client state to show it from its
	// first card, and let the page (which receives the change) open it.
	private async Task ShowGuideAgain()
	{
		await _help.CloseQuietlyAsync();
		Control.ShowGuide();
	}

	// A term's help, open with the word in view (WCAG 3.2.1): the focus goes
	// to the word's entry, not to the panel's close button.
	private void OnGlossaryAsked(string term, string from)
	{
		// Glossary requests may arrive off the renderer's context, so the state change and the
		// panel opening are marshalled through InvokeAsync.
		InvokeAsync(() =>
		{
			_glossaryFrom = from;
			// Moved to once help has rendered open (OnAfterRenderAsync); the render shows it when
			// help is open already.
			_wordToShow = term;
			StateHasChanged();
			return OpenHelp(takeFocus: false);
		});
	}

	// Back from a glossary page returns to the settings page it was asked
	// from, as nothing had happened.
	private async Task OnGlossaryBack()
	{
		await _help.CloseQuietlyAsync();

		// Without a known origin, or with one SettingsPages cannot place, Back only closes help
		// and leaves settings closed.
		if (_glossaryFrom is not null)
		{
			var page = SettingsPages.PlaceOf(_glossaryFrom);
			if (page is not null)
			{
				GoToSettingsPage(page);
				await _settings.OpenAsync(takeFocus: false);
			}
		}

		// Always cleared, so a later Back from help opened some other way does not jump to an old
		// settings page.
		_glossaryFrom = null;
	}

	// The page actually shown: the one client state holds, checked against
	// what this client has, or the guided default until the operator picks.
	private string SettingsPage => SettingsPages.Resolve(_settingsPage, _view);

	// The tab itself turns back to the list; picking a section needs two
	// steps otherwise, since the whole page is a back control.
	private void ChooseSettingsPage(string id)
	{
		// A second press on the receivers tab while already there returns from a receiver's own
		// page to the list.
		if (id == "receivers" && SettingsPage == "receivers")
		{
			_receivers?.ShowList();
		}

		GoToSettingsPage(id);
	}

	private void GoToSettingsPage(string id)
	{
		_settingsPage = id;
		Control.SetSettingsPage(id);
	}

	// The button shows only where the host can open a folder at all.
	private RenderFragment? FolderButton(string which)
	{
		// A null fragment renders nothing, so no empty space is left where the button would be.
		if (!_view.CanOpenFolders)
		{
			return null;
		}

		return builder =>
		{
			builder.OpenComponent<MudIconButton>(0);
			// The id is built from which, for example "about-logs-open" when which is "logs".
			builder.AddComponentParameter(1, "id", "about-" + which + "-open");
			builder.AddComponentParameter(2, "Size", Size.Small);
			builder.AddComponentParameter(3, "Icon",
				"<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm0 12H4V8h16v10z\"/>");
			builder.AddComponentParameter(4, "aria-label", Text["Recordings_Folder"]);
			builder.AddComponentParameter(5, "title", Text["Recordings_Folder"]);
			builder.AddComponentParameter(6, "OnClick",
				EventCallback.Factory.Create<MouseEventArgs>(this, () => Control.OpenFolder(which)));
			builder.CloseComponent();
			builder.AddMarkupContent(7, "\r\n");
		};
	}

	/// <summary>
	/// True only when no receiver is listed and no scan is running.
	/// </summary>
	private bool NoReceiverToStart => _view.Receivers.Count == 0 && !_view.IsScanning;

	private async Task OpenSettingsAt(string page)
	{
		GoToSettingsPage(page);
		await OpenSettings();
	}

	// The recording step opens once the settings panel has the components to
	// show it in, on the next render (WCAG 3.3.4, KA-0477).
	private async Task OpenRecordingSettings(bool first, string returnTo)
	{
		_recordingToOpen = (first, returnTo);
		await OpenSettingsAt("recording");
	}

	private void OpenIq(long? frequencyHz, string band)
	{
		if (_view.Licence.Allows(Feature.IqFiles))
		{
			_iqDialog?.Open(frequencyHz, band);
		}
	}

	// The receivers recording IQ right now.
	private IReadOnlyList<ReceiverView> IqRunning
	{
		get
		{
			var running = new List<ReceiverView>();
			// A fresh list on every read, so callers keep a snapshot that later changes to
			// _view.Receivers do not affect.
			running.AddRange(_view.Receivers.Where(receiver => receiver.IsIqRecording));
			return running;
		}
	}

	private string IqButtonLabel()
	{
		var running = IqRunning;

		if (running.Count == 0)
		{
			return Text["Iq_Button"];
		}

		// The total covers all running receivers; for example, 700 MB and 800 MB give 1500 MB,
		// shown by IqSize as 1.5 GB.
		var total = IqSize(running.Sum(receiver => receiver.IqMegabytes));

		if (running.Count > 1)
		{
			return Text["Iq_Button_Several", running.Count, total];
		}

		var one = running[0];
		// The span is left out when the recording tuning is not among the receiver's tunings.
		var tuning = one.Tunings.FirstOrDefault(tuning => tuning.Index == one.IqTuning);
		var span = tuning is null ? string.Empty
			: Text["Iq_Button_Span", tuning.StartHz / 1e6, tuning.EndHz / 1e6];
		// With no limit set, the text reads as running until stopped. A limit such as 125 seconds
		// becomes "02:05".
		var left = one.IqSecondsLeft is int s
			? IqDialog.Clock(s)
			: Text["Iq_UntilStopped"].Value;

		return Text["Iq_Button_One", span, left, total];
	}

	/// <summary>
	/// The switch to gigabytes is at exactly 1000 MB; 999.9 MB stays in megabytes.
	/// </summary>
	private string IqSize(double megabytes) => megabytes >= 1e3
		? Text["Iq_Size_Gb", megabytes / 1e3]
		: Text["Iq_Size_Mb", megabytes];

	// The squelch tone it was heard with, CTCSS or DCS, or null with neither.
	private string? Tone(double? ctcssHz, int? dcsCode) =>
		ctcssHz is { } hz ? Text["Home_Ctcss", hz] : dcsCode is { } code ? Text["Home_Dcs", code] : null;

	protected override void OnAfterRender(bool firstRender)
	{
		// The tooltip script loads once the page has rendered.
		if (firstRender)
		{
			_ = WatchTooltipsAsync();
		}

		// The recording form exists only once the settings panel has rendered its recording page,
		// so the request waits here until both are present. It is cleared before Open so that a
		// render caused by Open does not open it again.
		if (_recordingToOpen is var (first, returnTo) && _recordingForm is not null)
		{
			_recordingToOpen = null;
			_recordingForm.Open(first, returnTo);
		}

		// The second element of the pair is not read here. A null receiver index means the
		// receivers page shows its list, refreshed, instead of one receiver.
		if (_receiverToShow is var (only, _) && _receivers is not null)
		{
			_receiverToShow = null;

			if (only is int index)
			{
				_receivers.ShowReceiver(index);
			}
			else
			{
				_receivers.ShowList();
				_receivers.Refresh();
			}
		}
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// The word asked in help, focused so that it scrolls into view, once help shows it.
		if (_wordToShow is { } word && _helpOpen)
		{
			_wordToShow = null;
			await Focus.MoveToAsync($"help-word-{word}");
		}
	}

	// Whether there is anything to put in words.
	private bool ShowWords
	{
		get { return _view.Transcription?.IsOn ?? false; }
	}

	private async Task ToggleRecording()
	{
		// A first recording with nothing set up opens the setup step instead of starting. Focus is
		// to come back to the record button.
		if (!_view.IsRecording && !_view.IsRecordingSetUp)
		{
			await OpenRecordingSettings(first: true, returnTo: "record-button");
			return;
		}

		Control.SetRecording(!_view.IsRecording);
	}

	protected override void OnInitialized()
	{
		_iqOpener = OpenIq;
		_view = Scanner.Current;
		_settingsPage = _view.SettingsPage;
		Scanner.Changed += OnScannerChanged;
		Glossary.Asked += OnGlossaryAsked;
		SettingsAsked.PageAsked += OnSettingsPageAsked;
	}

	// A request from the guide: a page to show, and optionally a receiver's
	// own page, opened straight to it (KA-0618).
	private void OnSettingsPageAsked(string page, int? receiver)
	{
		// Same as for glossary requests: the work runs on the renderer's context.
		InvokeAsync(async () =>
		{
			// The page is set before the panel opens, so the panel opens on the requested page
			// rather than the previous one.
			GoToSettingsPage(page);

			if (page == "receivers")
			{
				// A null receiver still sets this, so the receivers page falls back to its list on
				// the next render.
				_receiverToShow = (receiver, Latch: true);
			}

			// The render comes first so the settings components exist by the time the panel opens.
			StateHasChanged();
			await OpenSettings();
		});
	}

	// The tooltip script is loaded as a module and started once.
	private async Task WatchTooltipsAsync()
	{
		try
		{
			_tooltips = await JS.InvokeAsync<IJSObjectReference>(
				"import", "./_content/Selrovel.Ui/selrovel-tooltips.js");
			await _tooltips.InvokeVoidAsync("start");
		}
		catch (JSDisconnectedException)
		{
			// The page went away before this ran.
		}
		catch (JSException)
		{
			// The page goes on without tooltips.
		}
	}

	public void Dispose()
	{
		// Stopping the script is not awaited; a failure once the page has gone
		// is ignored.
		if (_tooltips is { } tooltips)
		{
			// The continuation observes the task, so a failure after the page has gone never
			// surfaces as an unobserved exception.
			_ = tooltips.InvokeVoidAsync("stop").AsTask()
				.ContinueWith(_ => { }, TaskScheduler.Default);
		}

		// Unsubscribing keeps the long-lived services from holding and calling a disposed page.
		Scanner.Changed -= OnScannerChanged;
		Glossary.Asked -= OnGlossaryAsked;
		SettingsAsked.PageAsked -= OnSettingsPageAsked;
	}

	// Whether there is more than one receiver.
	private bool SeveralReceivers => _view.Receivers.Count > 1;

	// What the scanner last heard.
	private IReadOnlyList<RecentView> RecentlyHeard => _view.Recent;

	// Whether an open VFO is on this channel.
	private bool OnTheAir(long frequencyHz) =>
		_view.Vfos.Any(vfo => vfo.FrequencyHz == frequencyHz);

	// The name saved for the frequency, or null when only a built-in one (or none) names it.
	private string? SavedName(long frequencyHz) =>
		_view.SavedChannels.FirstOrDefault(saved => saved.FrequencyHz == frequencyHz)?.Name;

	// The system a digital call belongs to: the TETRA network, DMR's control
	// channel, a D-STAR repeater, or the system number.
	private string SystemText(string protocol, DigitalCallView call)
	{
		if (call.Mcc is int mcc)
		{
			return Text["Call_Tetra", mcc, call.Mnc.GetValueOrDefault(), call.System];
		}

		if (call is not null && call.TrunkNet is int net)
		{
			return Text["Call_DmrControl", net, call.TrunkSite.GetValueOrDefault()];
		}

		if (call.Via is { Length: > 0 } via)
		{
			return via;
		}

		return protocol == "DMR"
			? Text["Digital_DmrSystem", call.System, call.Slot]
			: call.System > 0 ? call.System.ToString(CultureInfo.CurrentCulture) : string.Empty;
	}

	// The talkgroup of a recalled channel, where the radio had one (KA-0613): these
	// arrive typed by the operator, so a value that is not a plain number stands alone
	// rather than failing the whole restore.
	private string RecalledTalkgroup(string? talkgroup) =>
		talkgroup is null
			? string.Empty
			: int.TryParse(talkgroup, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
				? Text["Call_GroupOnly", number]
				: talkgroup;

	// Where a call is heading: a word where the protocol has one (D-STAR's
	// repeater), otherwise the number.
	private string CalledText(DigitalCallView call)
	{
		if (call.DestinationText is { Length: > 0 } word)
		{
			return word;
		}

		if (call.Mcc is not null || call.TrunkNet is not null)
		{
			return string.Empty;
		}

		return call.Group
			? Text["Call_GroupOnly", call.Destination]
			: call.Destination.ToString(CultureInfo.CurrentCulture);
	}

	// Who is calling: a word where there is one (an M17 handle), otherwise the
	// number, with a callsign alongside where the protocol carries both.
	private string CallerText(DigitalCallView call)
	{
		if (call.SourceText is { Length: > 0 } word)
		{
			return word;
		}

		var number = call.Source > 0 ? call.Source.ToString(CultureInfo.CurrentCulture) : string.Empty;
		// For example, source 2620001 with an alias gives "2620001 · alias". A zero source with an
		// alias gives the alias alone.
		return call.Alias is { Length: > 0 } alias ? number.Length > 0 ? $"{number} · {alias}" : alias : number;
	}

	// What a channel is saying, as data: who to whom and in which group.
	private string CallText(DigitalCallView call)
	{
		// A zero source is a call with no known caller, shown as the destination group only.
		string text = call.Source == 0
			? Text["Call_GroupOnly", call.Destination]
			: call.Group
				? Text["Call_Group", call.Destination, call.Source]
				: Text["Call_Private", call.Destination, call.Source];

		// The system's own talkgroup zero is the whole system, not a call
		// party (KA-0642).
		if (call.Slot == 0 && call.Algorithm == null && call.Group && call.Destination == 0)
		{
			text = Text["Call_All", call.Source];
		}

		// Any non-null SourceText replaces the number text, even an empty one.
		if (call.SourceText is { } word)
		{
			text = call.Group
				? Text["Call_All", word]
				: Text["Call_Private", call.DestinationText ?? string.Empty, word];
		}

		// These steps run in order and each later match overwrites text. TETRA therefore wins over
		// the DMR control text, while encryption and alias are always appended at the end.
		if (call is not null && call.TrunkNet is int net)
		{
			// DMR's control channel: the network and site.
			if (call.Source == 0 && call.Destination == 0)
			{
				// Not in a call, so the text names the system alone, with any
				// grant it carries.
				text = Text["Call_DmrControl", net, call.TrunkSite.GetValueOrDefault()];

				// The grant's missing parts read as zero rather than blank.
				if (call.GrantTarget is int granted)
				{
					text = $"{text} · "
						+ (call.GrantGroup == true
							? Text["Call_DmrGrant_Group", granted, call.GrantSource.GetValueOrDefault(), call.GrantChannel.GetValueOrDefault(), call.GrantSlot.GetValueOrDefault()]
							: Text["Call_DmrGrant_Private", granted, call.GrantSource.GetValueOrDefault(), call.GrantChannel.GetValueOrDefault(), call.GrantSlot.GetValueOrDefault()]);
				}
			}
		}

		if (call is { Mcc: int mcc } tetra)
		{
			// The TETRA network, and the carrier where known.
			text = Text["Call_Tetra", mcc, tetra.Mnc.GetValueOrDefault(), tetra.System];

			if (call.CarrierMhz is double carrier)
			{
				text = $"{text} · {Text["Call_Tetra_Carrier", carrier]}";
			}
		}

		if (call.Encrypted)
		{
			text = $"{text} · {Text["Call_Encrypted"]}";
		}

		if (call.Alias is { Length: > 0 } alias)
		{
			text = $"{text} · {alias}";
		}

		return text;
	}

	// The detail behind an identifier no operator needs to read (KA-0624):
	// what the number stands for. The number itself stays in view.
	private string CallTip(string protocol, DigitalCallView call) => protocol switch
	{
		"P25" => Text["Call_Tip_P25", call.System.ToString("X3", CultureInfo.InvariantCulture),
			call.Algorithm?.ToString(CultureInfo.InvariantCulture) ?? "?"],

		"DMR" => call.TrunkNet is int net
			? Text["Call_Tip_DmrControl", net, call.TrunkSite.GetValueOrDefault(), call.System]
			: Text["Call_Tip", call.System, call.Slot],

		"NXDN" => Text["Call_Tip_Nxdn", call.System],

		"M17" => Text["Call_Tip_M17", call.System],

		"D-STAR" => call.Via is { Length: > 0 } repeater
			? Text["Call_Tip_DStar_Repeater", repeater, call.Towards ?? string.Empty]
			: Text["Call_Tip_DStar"],

		"TETRA" => Text["Call_Tip_Tetra"],

		_ => Text["Call_Tip_Plain"]
	};

	// A date must be a real one before it goes into the address:
	// otherwise the export would answer with a bad day.
	private string? RangeHref =>
		IsLocalTime(_rangeFrom) && IsLocalTime(_rangeTo)
			? $"/activity.csv?stretch=custom&from={_rangeFrom}&to={_rangeTo}"
			: null;

	/// <summary>
	/// Accepts a four-digit year, two-digit month, day, hour and minute, with seconds optional.
	/// Anything else, including null, keeps the link from being offered.
	/// </summary>
	private static bool IsLocalTime(string? value) =>
		value is not null && Regex.IsMatch(value, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}(:\d{2})?$");

	// Every channel a protocol has been heard on, once each: what locking the
	// entry locks, in one go.
	private List<long> ProtocolChannels(string protocol) =>
		_view.Digital.Where(heard =>
			heard.Protocol is not null
			&& (protocol == EveryProtocol || heard.Protocol == protocol)
			&& !_view.LockedFrequencies.Contains(heard.FrequencyHz))
		.Select(heard => heard.FrequencyHz).Distinct().ToList();

	private void LockProtocol()
	{
		if (_lockingProtocol is { } protocol)
		{
			// Cleared before locking, so the confirmation closes even if a lock call throws.
			_lockingProtocol = null;

			foreach (var frequency in ProtocolChannels(protocol))
			{
				Control.SetLocked(frequency, true);
			}
		}
	}

	// One operator decision before a blanket that lifts every hold: a
	// button is too easy to hit when the last press was near.
	private void UnlockAll()
	{
		_unlockingAll = false;
		Control.UnlockAll();
	}

	// Once confirmed, every mute is lifted.
	private void UnmuteAll()
	{
		_unmutingAll = false;
		Control.UnmuteAll();
	}

	// The tabs say how much is in each list, so it is visible before opening
	// one.
	private IEnumerable<(string Id, string Label)> Tabs()
	{
		yield return ("open", _view.Vfos.Count == 0
			? Text["Tab_Open"] : Text["Tab_Open_Count", _view.Vfos.Count]);

		yield return ("recent", Text["Tab_Recent"]);

		var digital = _view.Digital.Count;
		yield return ("digital", digital == 0
			? Text["Tab_Digital"] : Text["Tab_Digital_Count", digital]);

		yield return ("conversation", Text["Tab_Conversation"]);

		// The recordings tab appears only where this client can record.
		if (_view.CanRecord)
		{
			yield return ("recordings", Text["Tab_Recordings"]);
		}

		yield return ("saved", Text["Tab_Saved"]);

		// A frequency both locked and muted counts twice.
		var blocked = _view.LockedFrequencies.Count + _view.MutedFrequencies.Count;
		yield return ("blocked", blocked == 0
			? Text["Tab_Blocked"] : Text["Tab_Blocked_Count", blocked]);

		yield return ("setaside", _view.SetAside.Count == 0
			? Text["Tab_SetAside"] : Text["Tab_SetAside_Count", _view.SetAside.Count]);
	}
}
