namespace Selrovel.Ui.State;

/// <summary>One group of questions on the Help page.</summary>
/// <remarks>
/// There is no wording here: a section's title is in the catalog under
/// <see cref="TitleKey" />, its questions under <c>Help_Section_&lt;Id&gt;_Q&lt;n&gt;</c>
/// and its answers under <c>Help_Section_&lt;Id&gt;_A&lt;n&gt;</c>, which is what
/// lets the locale files grow a question without this list changing.
/// </remarks>
public sealed record HelpSection(string Id, string TitleKey);

/// <summary>
/// A kind of scanner device, as the Help page lists them.
/// </summary>
/// <remarks>
/// Every wording for a kind is in the catalog under a key built from
/// <see cref="Kind" />.
/// </remarks>
public sealed record SupportedDevice(string Kind)
{
    /// <summary>The link's name in the table of contents.</summary>
    public string ElementId => "help-device-" + Kind;

    /// <summary>The brand, as the scanner calls itself.</summary>
    public string NameKey => "Help_Device_" + Kind + "_Name";

    /// <summary>Which models it ships as, in one breath.</summary>
    public string ModelsKey => "Help_Device_" + Kind + "_Models";

    /// <summary>Whether the device has a MAC address, and where to read it.</summary>
    public string MacKey => "Help_Device_" + Kind + "_Mac";

    /// <summary>Getting the device's driver installed and recognised.</summary>
    public string WindowsKey => "Help_Device_" + Kind + "_Windows";

    /// <summary>What to do once the device is there: point the receiver at it.</summary>
    public string ThenKey => "Help_Device_" + Kind + "_Then";
}

/// <summary>
/// One problem the Help page lists, worded under <c>Help_Problem_&lt;Id&gt;_What</c>
/// and <c>Help_Problem_&lt;Id&gt;_Do</c>.
/// </summary>
/// <remarks>
/// <see cref="DiffersInTheWindow" /> is what lets a problem whose wording differs
/// in the window say so in one place: without it, every place the page draws the
/// problem would have to pick the window's keys itself.
/// </remarks>
public sealed record HelpProblem(string Id)
{
    /// <summary>What the tab is doing right now.</summary>
    public string WhatKey => "Help_Problem_" + Id + "_What";

    /// <summary>What to do about it, and why.</summary>
    public string DoKey => "Help_Problem_" + Id + "_Do";

    /// <summary>
    /// <c>true</c> if the window's tab is doing something the browser's is not,
    /// and so should be worded for the window: its <see cref="WhatKey" /> and
    /// <see cref="DoKey" /> gain a <c>_Window</c> variant, which the locale files
    /// only grow where a wording actually differs.
    /// </summary>
    public bool DiffersInTheWindow { get; init; }

    /// <summary>The <see cref="WhatKey" />, worded for whichever tab is reading it.</summary>
    public string WhatKeyFor(bool inWindow) => inWindow && DiffersInTheWindow ? WhatKey + "_Window" : WhatKey;

    /// <summary>The <see cref="DoKey" />, worded for whichever tab is reading it.</summary>
    public string DoKeyFor(bool inWindow) => inWindow && DiffersInTheWindow ? DoKey + "_Window" : DoKey;
}

/// <summary>The Help page's content.</summary>
public static class Help
{
    /// <summary>
    /// Each id is built into SectionId's link target and into the section's
    /// Help_Section_&lt;Id&gt;_Q&lt;n&gt; and _A&lt;n&gt; keys, so renaming an id also renames its
    /// link and every one of its catalog keys.
    /// </summary>
    public const string StartId = "start";
    public const string ReceiversId = "receivers";
    public const string ProblemsId = "problems";

    /// <summary>The section that holds the Morse code table.</summary>
    public const string MorseId = "morse";

    /// <summary>The section that holds the keyword glossary.</summary>
    public const string WordsId = "words";

    /// <summary>A section's link target in the page: <c>help-section-&lt;Id&gt;</c>.</summary>
    public static string SectionId(string id) => "help-section-" + id;

    /// <summary>
    /// The list's order is the page's order. The ids must stay unique, or two sections would share
    /// one link target. The words section takes its title from Glossary_Show rather than from
    /// Help_Section_words, so its title reads the same as that key's wording wherever else the page
    /// uses it. Its questions and answers are still keyed by WordsId.
    /// </summary>
    public static readonly IReadOnlyList<HelpSection> Sections =
    [
        new(StartId, "Help_Section_start"),
        new(ReceiversId, "Help_Section_receivers"),
        new(ProblemsId, "Help_Section_problems"),
        new(MorseId, "Help_Section_morse"),
        new(WordsId, "Glossary_Show"),
    ];

    /// <summary>The catalog keys of the getting-started steps, in order.</summary>
    public static readonly IReadOnlyList<string> StartSteps =
    [
        "Help_Start_1",
        "Help_Start_2",
        "Help_Start_3",
        "Help_Start_4",
    ];

    /// <summary>
    /// The device kinds, each behind <c>Help_Device_&lt;Kind&gt;_Name</c> and the
    /// <c>_Models</c>, <c>_Mac</c>, <c>_Windows</c> and <c>_Then</c> keys after it.
    /// </summary>
    public static readonly IReadOnlyList<SupportedDevice> Devices =
    [
        new("rtltcp"),

        new("airspy"),
        new("airspyhf"),
        new("hydrasdr"),
        new("hackrf"),
        new("bladerf"),
        new("fobos"),
        new("sdrplay"),
    ];

    /// <summary>The problems the Help page lists, in order.</summary>
    public static readonly IReadOnlyList<HelpProblem> Problems =
    [
        new("rtltcp"),
        new("device"),
        new("library"),
        new("vcpp"),
        new("page") { DiffersInTheWindow = true },
    ];
}
