namespace Selrovel.Ui.State;

/// <summary>
/// What the pages can ask of the scanner. Every call returns at once: the scanner does the work in
/// its own time and the outcome arrives through <see cref="ScannerState"/>.
/// </summary>
public interface IScannerControl
{
    // Scanning

    /// <summary>Starts scanning with the receivers that are on.</summary>
    void Start();

    /// <summary>Stops scanning.</summary>
    void Stop();

    /// <summary>Turns recording on or off.</summary>
    void SetRecording(bool enabled);

    /// <summary>Sets where recordings go, how much room they may take, and what is recorded.</summary>
    void SetUpRecording(RecordingSettingsView settings);

    // Listening

    /// <summary>Listens to one frequency.</summary>
    void Listen(long frequencyHz);

    /// <summary>Listens to the next open channel.</summary>
    void ListenNext();

    /// <summary>Listens to the previous open channel.</summary>
    void ListenPrevious();

    /// <summary>Leaves the channels being listened to and scans on.</summary>
    void MoveOn();

    /// <summary>Goes to a frequency.</summary>
    void GoTo(long frequencyHz);

    /// <summary>Holds a frequency, or lets it go.</summary>
    void SetHeld(long frequencyHz, bool held);

    /// <summary>Lets a set-aside frequency back into the scan.</summary>
    void LetIn(long frequencyHz);

    /// <summary>Plays the last transmission heard on a frequency again.</summary>
    void Replay(long frequencyHz);

    /// <summary>Locks a frequency out, or lets it back in.</summary>
    void SetLocked(long frequencyHz, bool locked);

    /// <summary>Locks a frequency out until the program restarts.</summary>
    void LockUntilRestart(long frequencyHz);

    /// <summary>Lets every locked frequency back in.</summary>
    void UnlockAll();

    /// <summary>Mutes a frequency, or unmutes it.</summary>
    void SetMuted(long frequencyHz, bool muted);

    /// <summary>Unmutes every muted frequency.</summary>
    void UnmuteAll();

    /// <summary>Sets the listening level.</summary>
    void SetVolume(double volume);

    /// <summary>Sets the level a channel must reach to open.</summary>
    void SetSquelch(double squelchDb);

    /// <summary>Sets how long a channel stays open after its signal goes.</summary>
    void SetSquelchHold(double seconds);

    /// <summary>Sets how far below the squelch an open channel may fall before it closes.</summary>
    void SetSquelchCloseBelow(double db);

    /// <summary>Turns the noise blanker on or off.</summary>
    void SetNoiseBlanker(bool on);

    /// <summary>Turns the hiss filter on or off.</summary>
    void SetHissFilter(bool on);

    /// <summary>Plays only speech, or everything that opens.</summary>
    void SetSpeechOnly(bool on);

    /// <summary>Plays one channel at a time, or all that are open.</summary>
    void SetOneAtATime(bool on);

    /// <summary>Counts one channel per transmission, or every channel it spills onto.</summary>
    void SetOneChannelPerTransmission(bool on);

    /// <summary>Decodes Morse code, or not.</summary>
    void SetDecodeMorse(bool on);

    /// <summary>Decodes digital voice, or not.</summary>
    void SetDigital(bool on);

    /// <summary>Skips a held channel after so many seconds, or never.</summary>
    void SetAllHeldSkip(bool on, int seconds);

    // Chart

    /// <summary>Chooses how the scan checks a channel.</summary>
    void SetScanCheck(string id);

    /// <summary>Chooses the spectrum's detail.</summary>
    void SetSpectrumDetail(string id);

    /// <summary>Sets how many frames a second the chart draws.</summary>
    void SetChartFramesPerSecond(int framesPerSecond);

    /// <summary>Sets the waterfall's height.</summary>
    void SetWaterfallHeight(int height);

    /// <summary>Shows or hides the waterfall.</summary>
    void SetWaterfallShown(bool shown);

    // Sound

    /// <summary>Chooses the sound device.</summary>
    void SetAudioDevice(string name);

    /// <summary>Sets the sound buffer's length.</summary>
    void SetAudioBuffer(int milliseconds);

    /// <summary>Sets the sound's gain.</summary>
    void SetAudioGain(double db);

    /// <summary>Shares the sound with other programs on a port, or stops.</summary>
    void SetAudioSharing(bool on, int port);

    /// <summary>Shares the undemodulated sound for decoders on a port, or stops.</summary>
    void SetRawSharing(bool on, int port);

    /// <summary>Sends the names of what is shared on a port, or stops.</summary>
    void SetRawNames(bool on, int port);

    /// <summary>Shares one stream per receiver, or one for all.</summary>
    void SetRawStreams(bool perReceiver);

    /// <summary>Plays the undemodulated sound to a device, or stops.</summary>
    void SetRawSound(bool on, string device);

    // Channels

    /// <summary>Names a channel, keeping what else is known of it.</summary>
    void SaveChannel(long frequencyHz, string name);

    /// <summary>Saves a channel with all its details.</summary>
    void SaveChannelDetails(SavedChannelView channel);

    /// <summary>Forgets a saved channel.</summary>
    void ForgetChannel(long frequencyHz);

    /// <summary>Imports channels from a file's text.</summary>
    void ImportChannels(string text);

    /// <summary>Puts away the result of an import.</summary>
    void DismissChannelImport();

    /// <summary>Scans the channels with a tag, or not.</summary>
    void SetTagScanned(string tag, bool scanned);

    /// <summary>Gives the channels with a tag to one receiver, or to any.</summary>
    void SetTagReceiver(string tag, int? receiverIndex);

    /// <summary>Scans the saved channels without a tag, or not.</summary>
    void SetUntaggedScanned(bool scanned);

    /// <summary>Gives the saved channels without a tag to one receiver, or to any.</summary>
    void SetUntaggedReceiver(int? receiverIndex);

    /// <summary>Scans the saved channels, or not.</summary>
    void SetSavedScanned(bool scanned);

    /// <summary>Scans everything, or nothing.</summary>
    void SetEverything(bool on);

    // Bands, ranges, exclusions, presets and profiles

    /// <summary>Chooses the region whose bands are scanned.</summary>
    void SetRegion(string regionId);

    /// <summary>Scans a band, or not.</summary>
    void SetBandEnabled(string band, bool enabled);

    /// <summary>Scans several bands, or none of them.</summary>
    void SetBandsEnabled(IReadOnlyList<string> bands, bool enabled);

    /// <summary>Gives a band to one receiver, or to any.</summary>
    void SetBandReceiver(string band, int? receiverIndex);

    /// <summary>Saves a range of one's own, in place of another when it replaces one.</summary>
    void SaveRange(string name, RangeView range, string? replaces = null);

    /// <summary>Deletes a range of one's own.</summary>
    void DeleteRange(string name);

    /// <summary>Leaves a span out of the scan.</summary>
    void AddExclusion(long startHz, long endHz);

    /// <summary>Lets a left-out span back in.</summary>
    void RemoveExclusion(long startHz, long endHz);

    /// <summary>Applies a preset choice of bands.</summary>
    void ApplyPreset(string presetId);

    /// <summary>Saves the settings as a profile.</summary>
    void SaveProfile(string name);

    /// <summary>Applies a saved profile.</summary>
    void ApplyProfile(string name);

    /// <summary>Deletes a saved profile.</summary>
    void DeleteProfile(string name);

    // Receivers

    /// <summary>Looks for receivers.</summary>
    void FindReceivers();

    /// <summary>Adds a receiver.</summary>
    void AddReceiver(NewReceiver receiver);

    /// <summary>Removes a receiver.</summary>
    void RemoveReceiver(int receiverIndex);

    /// <summary>Turns a receiver on or off.</summary>
    void SetReceiverEnabled(int receiverIndex, bool enabled);

    /// <summary>Names a receiver.</summary>
    void SetReceiverLabel(int receiverIndex, string label);

    /// <summary>Sets a receiver's sample rate.</summary>
    void SetReceiverSampleRate(int receiverIndex, int sampleRateHz);

    /// <summary>Sets one of a receiver's own settings.</summary>
    void SetReceiverSetting(int receiverIndex, string settingId, double value);

    /// <summary>Turns a receiver's gain down until it stops overloading.</summary>
    void ProtectFromOverload(int receiverIndex);

    /// <summary>Puts away the notice that receivers changed places.</summary>
    void DismissReceiverSwaps();

    /// <summary>Uses the rtl_tcp program the listener chooses.</summary>
    void ChooseRtlTcp(string title);

    /// <summary>Downloads the rtl_tcp program.</summary>
    void DownloadRtlTcp();

    /// <summary>Stops downloading the rtl_tcp program.</summary>
    void CancelRtlTcpDownload();

    /// <summary>Uses the library of a kind of receiver that the listener chooses.</summary>
    void ChooseLibrary(string kind, string title);

    /// <summary>Starts SDRplay's service.</summary>
    void StartSdrplayService();

    /// <summary>Restarts SDRplay's service.</summary>
    void RestartSdrplayService();

    /// <summary>Opens the download page of the Visual C++ runtime.</summary>
    void OpenVisualCppDownload();

    // IQ

    /// <summary>Records the IQ around a frequency for so many seconds, on one receiver or any.</summary>
    void RecordIq(long frequencyHz, int seconds, int receiverIndex = -1);

    /// <summary>Records the IQ around a frequency, or stops.</summary>
    void SetIqRecording(long frequencyHz, bool recording);

    /// <summary>Records a receiver's IQ, or stops.</summary>
    void SetReceiverIqRecording(int receiverIndex, bool recording, int tuning = -1);

    /// <summary>Stops every IQ recording.</summary>
    void StopAllIq();

    /// <summary>Sets how long an IQ recording lasts.</summary>
    void SetIqDuration(int seconds);

    // Recordings

    /// <summary>Lists the recordings of a day, or of the latest day.</summary>
    void ShowRecordings(string? day = null);

    /// <summary>Plays a recording.</summary>
    void PlayRecording(string path);

    /// <summary>Plays the recordings from one on.</summary>
    void PlayRecordingsFrom(string path);

    /// <summary>Skips to the next queued recording.</summary>
    void SkipRecording();

    /// <summary>Stops playing.</summary>
    void StopReplay();

    /// <summary>Sends a recording's undemodulated sound to the decoders.</summary>
    void SendRawToDecoders(string path);

    /// <summary>Stops sending undemodulated sound.</summary>
    void StopSendingRaw();

    /// <summary>Deletes a recording.</summary>
    void DeleteRecording(string path);

    /// <summary>Deletes the recordings in which nobody spoke.</summary>
    void DeleteSpeechlessRecordings();

    /// <summary>Opens one of the program's folders.</summary>
    void OpenFolder(string which);

    // Conversation

    /// <summary>Shows older transmissions in the conversation.</summary>
    void ShowOlderConversation();

    /// <summary>Starts the list of what was heard afresh.</summary>
    void StartFreshList();

    // Transcription

    /// <summary>Turns transcription on or off.</summary>
    void SetTranscription(bool on);

    /// <summary>Chooses the transcription model.</summary>
    void ChooseTranscriptionModel(string modelId);

    /// <summary>Chooses the language transcribed.</summary>
    void SetTranscriptionLanguage(string language);

    /// <summary>Downloads a transcription model.</summary>
    void DownloadTranscriptionModel(string modelId);

    /// <summary>Stops downloading a transcription model.</summary>
    void CancelTranscriptionDownload();

    /// <summary>Transcribes what is waiting now.</summary>
    void FlushTranscription();

    // Licence and updates

    /// <summary>Enters a licence.</summary>
    void EnterLicence(string text);

    /// <summary>Removes the licence.</summary>
    void RemoveLicence();

    /// <summary>Opens the page to buy a licence.</summary>
    void OpenBuyPage();

    /// <summary>Opens the page to renew the licence.</summary>
    void OpenRenewPage();

    /// <summary>Looks for an update.</summary>
    void CheckForUpdates();

    /// <summary>Goes back to the last version the licence covers.</summary>
    void GoBackToCoveredVersion();

    /// <summary>Restarts into the downloaded update.</summary>
    void RestartToUpdate();

    // Problem reports

    /// <summary>Starts a report of a problem.</summary>
    void StartReport();

    /// <summary>Starts a report of a receiver's problem.</summary>
    void ReportReceiverProblem(int receiver);

    /// <summary>Sends the report, with the listener's words and an address to reply to.</summary>
    void SendReport(string words, string? replyTo = null);

    /// <summary>Puts the report away.</summary>
    void DismissReport();

    // Guide and settings

    /// <summary>Shows the first-run guide again.</summary>
    void ShowGuide();

    /// <summary>Closes the first-run guide.</summary>
    void FinishGuide();

    /// <summary>Remembers which settings page is shown.</summary>
    void SetSettingsPage(string id);
}
