/*
 * Shows the saved profiles as chips inside a settings group. A chip asks IScannerControl to apply
 * its profile, its close button asks to delete it, and a small name form asks to save the current
 * set under a new name. The panel keeps a snapshot of the profile list from ScannerState, taken in
 * OnInitialized and replaced when Changed brings a different list, and never edits that list
 * itself. Dispose must run to drop the Changed subscription.
 */
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Selrovel.Ui.Components;

/// <summary>
/// The saved sets of what is being listened for.
/// </summary>
/// <remarks>
/// <para>
/// A profile keeps a set of what is being listened for, and putting it back
/// is one click.
/// </para>
/// <para>
/// This panel does not write the profiles. It asks the scanner to, and the
/// scanner writes them.
/// </para>
/// </remarks>
public class ProfilePanel : KeyboardComponent, IDisposable
{
    /// <summary>
    /// Starts empty and is replaced only in OnInitialized and OnScannerChanged.
    /// </summary>
    private IReadOnlyList<ProfileView> _profiles = Array.Empty<ProfileView>();
    /// <summary>
    /// True while the name form is shown; the save-open button renders only while it is false.
    /// </summary>
    private bool _namingProfile;
    private string _profileName = string.Empty;
    /// <summary>
    /// Message of the last failed save; null hides the alert, and opening or closing the form
    /// clears it.
    /// </summary>
    private string? _profileError;

    [Inject] private IScannerControl Control { get; set; } = default!;
    [Inject] private ScannerState Scanner { get; set; } = default!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = default!;

    /// <summary>
    /// What is playing now, when a saved set is in use and when it has been
    /// changed by hand since.
    /// </summary>
    private string? Status
    {
        get
        {
            // With no profiles the row gets no note at all, not a by-hand status.
            if (_profiles.Count == 0)
            {
                return null;
            }

            // The first profile marked active wins and gives Profiles_InUse with its name; when
            // none is active, Profiles_ByHand is shown.
            var active = _profiles.FirstOrDefault(profile => profile.IsActive);
            return active == null ? Text["Profiles_ByHand"] : Text["Profiles_InUse", active.Name];
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingGroup>(0);
        builder.AddComponentParameter(1, "Id", "profiles-what");
        builder.AddComponentParameter(2, "Title", Text["Profiles_Group_what"].Value);
        builder.AddComponentParameter(3, "Note", Text["Profiles_Explain"].Value);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(group =>
        {
            group.OpenComponent<SettingRow>(5);
            group.AddComponentParameter(6, "Id", "profiles-row");
            group.AddComponentParameter(7, "Label", Text["Profiles_Title"].Value);
            group.AddComponentParameter(8, "Note", Status);
            group.AddComponentParameter(9, "Tip", Text["Profiles_Tip"].Value);
            group.AddComponentParameter(10, "Term", "profile");
            group.AddComponentParameter(11, "Where", "profiles-row");
            group.AddAttribute(12, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(13, "div");
                row.AddAttribute(14, "id", "profiles");
                row.AddAttribute(15, "class", "selrovel-row-stack");
                // Key presses anywhere in the stack go to the base's OnEscape with CloseProfile,
                // which does nothing unless the name form is open.
                row.AddAttribute(16, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, key => OnEscape(key, CloseProfile)));

                if (_profiles.Count > 0)
                {
                    row.OpenElement(17, "div");
                    row.AddAttribute(18, "class", "selrovel-presets");
                    for (var index = 0; index < _profiles.Count; index++)
                    {
                        var profile = _profiles[index];
                        // Ids follow list position, so after a delete the chips below it take new
                        // ids; the render key below uses the name instead.
                        var id = $"profile-{index}";
                        row.OpenElement(19, "span");
                        row.AddAttribute(20, "class", "selrovel-profile-chip");
                        // Keying each chip by name lets the diff match chips to profiles when the
                        // list shifts, not reuse elements by position; sequence numbers 19 to 39
                        // repeat on every pass of the loop.
                        row.SetKey(profile.Name);

                        row.OpenComponent<MudButton>(21);
                        row.AddComponentParameter(22, "id", id);
                        row.AddComponentParameter(23, "Class", "selrovel-profile");
                        row.AddComponentParameter(24, "Size", Size.Small);
                        row.AddComponentParameter(25, "Variant", profile.IsActive ? Variant.Filled : Variant.Outlined);
                        row.AddComponentParameter(26, "Color", profile.IsActive ? Color.Primary : Color.Default);
                        row.AddComponentParameter(27, "aria-pressed", profile.IsActive ? "true" : "false");
                        row.AddComponentParameter(28, "title", Text["Profile_Apply_Tip", profile.Name]);
                        // The closure captures this iteration's profile, so each button applies
                        // its own name; the panel's own list is not touched here.
                        row.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Control.ApplyProfile(profile.Name)));
                        row.AddAttribute(30, "ChildContent", (RenderFragment)(label => label.AddContent(31, profile.Name)));
                        row.CloseComponent();
                        row.AddMarkupContent(32, "\r\n                            ");

                        row.OpenComponent<MudIconButton>(33);
                        row.AddComponentParameter(34, "id", id + "-delete");
                        row.AddComponentParameter(35, "Size", Size.Small);
                        row.AddComponentParameter(36, "aria-label", Text["Profile_Delete", profile.Name]);
                        row.AddComponentParameter(37, "title", Text["Profile_Delete", profile.Name]);
                        row.AddComponentParameter(38, "Icon", Icons.Material.Filled.Close);
                        row.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Control.DeleteProfile(profile.Name)));
                        row.CloseComponent();
                        row.CloseElement();
                    }
                    row.CloseElement();
                }
                else
                {
                    row.OpenComponent<MudText>(40);
                    row.AddComponentParameter(41, "id", "profiles-none");
                    row.AddComponentParameter(42, "Typo", Typo.body2);
                    row.AddComponentParameter(43, "Class", "selrovel-note");
                    row.AddAttribute(44, "ChildContent", (RenderFragment)(note => note.AddContent(45, Text["Profiles_None"].Value)));
                    row.CloseComponent();
                }

                row.OpenElement(46, "div");
                row.AddAttribute(47, "class", "selrovel-presets");
                // The open button and the form below test the same flag, so exactly one of them is
                // rendered.
                if (!_namingProfile)
                {
                    row.OpenComponent<MudButton>(48);
                    row.AddComponentParameter(49, "id", "profile-save-open");
                    row.AddComponentParameter(50, "Size", Size.Small);
                    row.AddComponentParameter(51, "Variant", Variant.Text);
                    row.AddComponentParameter(52, "StartIcon", Icons.Material.Filled.Save);
                    row.AddComponentParameter(53, "title", Text["Profile_Save_Tip"]);
                    row.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenProfile));
                    row.AddAttribute(55, "ChildContent", (RenderFragment)(label => label.AddContent(56, Text["Profile_Save_Open"].Value)));
                    row.CloseComponent();
                }

                if (_namingProfile)
                {
                    row.OpenElement(57, "span");
                    row.AddAttribute(58, "id", "profile-form");
                    row.AddAttribute(59, "class", "selrovel-name-editor");

                    row.OpenElement(60, "input");
                    row.AddAttribute(61, "id", "profile-name");
                    row.AddAttribute(62, "type", "text");
                    // maxlength lets the browser stop typing at Profiles.MaxNameLength characters;
                    // the name still goes through Profiles.Problem on save.
                    row.AddAttribute(63, "maxlength", Profiles.MaxNameLength);
                    row.AddAttribute(64, "autocomplete", "off");
                    row.AddAttribute(65, "aria-label", Text["Profile_Name"].Value);
                    row.AddAttribute(66, "placeholder", Text["Profile_Name"].Value);
                    row.AddAttribute(67, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, key => OnEnter(key, SaveProfile)));
                    row.AddAttribute(68, "value", BindConverter.FormatValue(_profileName));
                    // With the value attribute and SetUpdatesAttributeName this binds on every
                    // input event, not on change, so _profileName already holds the typed text
                    // when Enter triggers SaveProfile before the input loses focus.
                    row.AddAttribute(69, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _profileName = value, _profileName));
                    row.SetUpdatesAttributeName("value");
                    row.CloseElement();
                    row.AddMarkupContent(70, "\r\n                        ");

                    row.OpenComponent<MudButton>(71);
                    row.AddComponentParameter(72, "id", "profile-save");
                    row.AddComponentParameter(73, "Size", Size.Small);
                    row.AddComponentParameter(74, "Variant", Variant.Filled);
                    row.AddComponentParameter(75, "Color", Color.Primary);
                    row.AddComponentParameter(76, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveProfile));
                    row.AddAttribute(77, "ChildContent", (RenderFragment)(label => label.AddContent(78, Text["Channel_SaveButton"].Value)));
                    row.CloseComponent();
                    row.AddMarkupContent(79, "\r\n                        ");

                    row.OpenComponent<MudButton>(80);
                    row.AddComponentParameter(81, "id", "profile-cancel");
                    row.AddComponentParameter(82, "Size", Size.Small);
                    row.AddComponentParameter(83, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseProfile));
                    row.AddAttribute(84, "ChildContent", (RenderFragment)(label => label.AddContent(85, Text["Channel_Cancel"].Value)));
                    row.CloseComponent();
                    row.CloseElement();
                }
                row.CloseElement();

                // The error stays below the buttons until the form is opened or closed again, or a
                // later failed save replaces it.
                if (_profileError != null)
                {
                    row.OpenComponent<MudAlert>(86);
                    row.AddComponentParameter(87, "id", "profile-error");
                    row.AddComponentParameter(88, "Severity", Severity.Error);
                    row.AddComponentParameter(89, "Dense", true);
                    row.AddAttribute(90, "ChildContent", (RenderFragment)(alert => alert.AddContent(91, _profileError)));
                    row.CloseComponent();
                }
                row.CloseElement();
            }));
            group.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void OpenProfile()
    {
        _namingProfile = true;
        _profileName = "";
        _profileError = null;
        // The name input exists only after the next render, now that _namingProfile is true, so
        // focusing is left to the base's FocusNext.
        FocusNext("profile-name");
    }

    private void CloseProfile()
    {
        // Guarded so that Escape with the form already closed neither clears anything nor moves
        // focus.
        if (_namingProfile)
        {
            _namingProfile = false;
            _profileError = null;
            // Focus returns to the save-open button, which renders again now that the flag is
            // false.
            FocusNext("profile-save-open", null, "profile-form");
        }
    }

    private void SaveProfile()
    {
        var name = _profileName;
        var taken = new List<string>();
        // Names in the snapshot count as taken, so the check is against the list this panel last
        // received from the scanner.
        taken.AddRange(_profiles.Select(profile => profile.Name));
        var problem = Profiles.Problem(name, taken);
        // Problem gives a resource key or null; on a problem the form stays open with the message
        // and nothing is sent.
        if (problem != null)
        {
            // The key is formatted with 20 when it is Profile_Error_Full and with 40 for every
            // other key.
            _profileError = Text[problem, problem == "Profile_Error_Full" ? 20 : 40];
            return;
        }

        // The scanner receives the trimmed name; the new chip appears only after a Changed event
        // brings a list that includes it.
        Control.SaveProfile(_profileName.Trim());
        CloseProfile();
    }

    protected override void OnInitialized()
    {
        // Taking the snapshot before subscribing means the first render already shows the current
        // list.
        _profiles = Scanner.Current.Profiles;
        Scanner.Changed += OnScannerChanged;
    }

    public void Dispose()
    {
        // Without this the scanner state would keep a reference to the disposed panel and call
        // into it on every change.
        Scanner.Changed -= OnScannerChanged;
    }

    private void OnScannerChanged()
    {
        // InvokeAsync runs the check and StateHasChanged on the component's dispatcher, whichever
        // thread raises Changed.
        InvokeAsync(() =>
        {
            // SequenceEqual compares item by item with ProfileView's equality, so an event that
            // leaves the list equal causes no re-render.
            if (!_profiles.SequenceEqual(Scanner.Current.Profiles))
            {
                _profiles = Scanner.Current.Profiles;
                StateHasChanged();
            }
        });
    }
}
