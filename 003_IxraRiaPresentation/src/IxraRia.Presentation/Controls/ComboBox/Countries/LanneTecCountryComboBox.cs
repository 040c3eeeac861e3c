/*
 * A templated country picker that builds its item list from Countries and Filter and then resolves
 * the two-way SelectedCountryCode to a Country object. Any change to Filter (throttled) or to
 * Countries runs RebuildItems. With no filter, that method makes two groups: the first five
 * countries, then the rest sorted by ISO code. With a filter, it makes a ranked list of matches.
 * Either way the result is diffed into one FilteredItems list in place. Clicking an item button
 * inside the popup sets the code, which SyncSelectedItemFromCode looks up among the current
 * FilteredItems. The subscriptions live from load to unload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using ReactiveUI;
using IxraRia.DataAccess.Api.Countries;
using LangResources = IxraRia.Presentation.Assets.Lang.Resources;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace IxraRia.Presentation.Controls.ComboBox.Countries;

[TemplatePart(ElementPopup, typeof(Popup), IsRequired = true)]
[TemplatePart(ElementSearchTextBox, typeof(TextBox), IsRequired = true)]
public partial class LanneTecCountryComboBox : TemplatedControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<LanneTecCountryComboBox, string?>(nameof(Label));

    public static readonly StyledProperty<double> MaxDropDownHeightProperty =
        AvaloniaProperty.Register<LanneTecCountryComboBox, double>(nameof(MaxDropDownHeight), double.PositiveInfinity);

    public static readonly StyledProperty<double> DropDownWidthProperty =
        AvaloniaProperty.Register<LanneTecCountryComboBox, double>(nameof(DropDownWidth), double.NaN);

    public static readonly StyledProperty<bool> IsDropDownOpenProperty =
        AvaloniaProperty.Register<LanneTecCountryComboBox, bool>(nameof(IsDropDownOpen));

    public static readonly StyledProperty<IEnumerable<Country>?> CountriesProperty =
        AvaloniaProperty.Register<LanneTecCountryComboBox, IEnumerable<Country>?>(nameof(Countries));

    public static readonly StyledProperty<AvaloniaList<ICountryComboBoxItem>> FilteredItemsProperty =
        AvaloniaProperty.Register<LanneTecCountryComboBox, AvaloniaList<ICountryComboBoxItem>>(nameof(FilteredItems));

    /// <summary>
    /// Binds two-way by default, so a click or an automation SetValue writes the code back to the
    /// bound source.
    /// </summary>
    public static readonly StyledProperty<string?> SelectedCountryCodeProperty =
        AvaloniaProperty.Register<LanneTecCountryComboBox, string?>(nameof(SelectedCountryCode), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<Country?> SelectedCountryProperty =
        AvaloniaProperty.Register<LanneTecCountryComboBox, Country?>(nameof(SelectedCountry));

    public static readonly StyledProperty<string?> FilterProperty =
        AvaloniaProperty.Register<LanneTecCountryComboBox, string?>(nameof(Filter), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// While the user is typing, a rebuild runs only after 100 ms pass with no further Filter
    /// change.
    /// </summary>
    public static readonly TimeSpan FilterThrottleDueTime = TimeSpan.FromMilliseconds(100);

    internal const string FrequentlySelectedGroupKey = "FrequentlySelected";
    internal const string AllCountriesGroupKey = "AllCountries";

    /// <summary>
    /// The number of leading entries from Countries, in their given order, that go into the
    /// frequently selected group.
    /// </summary>
    private const int FrequentlySelectedCount = 5;

    private const string ElementOpenCloseDropDownButton = "PART_OpenCloseDropDownButton";
    private const string ElementPopup = "PART_Popup";
    private const string ElementSearchTextBox = "PART_SearchTextBox";

    private ToggleButton? _openCloseDropDownButton;
    private Popup? _popup;
    private TextBox? _searchTextBox;

    private readonly CompositeDisposable _disposables = [];

    public LanneTecCountryComboBox()
    {
        // Gives each instance its own list, so FilteredItems is never null and UpdateFilteredItems
        // always has a list to diff into.
        SetCurrentValue(FilteredItemsProperty, []);
    }

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public double MaxDropDownHeight
    {
        get => GetValue(MaxDropDownHeightProperty);
        set => SetValue(MaxDropDownHeightProperty, value);
    }

    public double DropDownWidth
    {
        get => GetValue(DropDownWidthProperty);
        set => SetValue(DropDownWidthProperty, value);
    }

    public bool IsDropDownOpen
    {
        get => GetValue(IsDropDownOpenProperty);
        set => SetValue(IsDropDownOpenProperty, value);
    }

    public IEnumerable<Country>? Countries
    {
        get => GetValue(CountriesProperty);
        set => SetValue(CountriesProperty, value);
    }

    public AvaloniaList<ICountryComboBoxItem> FilteredItems
    {
        get => GetValue(FilteredItemsProperty);
        private set => SetValue(FilteredItemsProperty, value);
    }

    public string? SelectedCountryCode
    {
        get => GetValue(SelectedCountryCodeProperty);
        set => SetValue(SelectedCountryCodeProperty, value);
    }

    public Country? SelectedCountry
    {
        get => GetValue(SelectedCountryProperty);
        set => SetValue(SelectedCountryProperty, value);
    }

    public string? Filter
    {
        get => GetValue(FilterProperty);
        set => SetValue(FilterProperty, value);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new LanneTecCountryComboBoxAutomationPeer(this);

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // WhenAnyValue also emits the current value, so a first rebuild follows load. Throttle
        // emits on a timer scheduler, so ObserveOn brings the rebuild back to the UI thread before
        // any properties are touched.
        this.WhenAnyValue(x => x.Filter)
            .Throttle(FilterThrottleDueTime)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => RebuildItems())
            .DisposeWith(_disposables);

        this.WhenAny(x => x.Countries, x => x.Value)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ =>
            {
                RebuildItems();

                // A new Countries list can now hold the country for a code that was set earlier,
                // so the selection is resolved again after the rebuild.
                SyncSelectedItemFromCode();
            })
            .DisposeWith(_disposables);
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        // Clear disposes the subscriptions but keeps the container usable, so the next OnLoaded
        // can add fresh ones to it.
        _disposables.Clear();

        base.OnUnloaded(e);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Get requires each named part to be present in the template.
        _openCloseDropDownButton =
            e.NameScope.Get<ToggleButton>(ElementOpenCloseDropDownButton);

        _openCloseDropDownButton.Click += OpenCloseDropDownButtonOnClick;

        _popup = e.NameScope.Get<Popup>(ElementPopup);

        // Click bubbles up from the item buttons inside the popup, so one handler on the popup
        // covers every item.
        _popup.AddHandler(Button.ClickEvent, OnButtonClick, RoutingStrategies.Bubble, handledEventsToo: false);

        _searchTextBox =
            e.NameScope.Get<TextBox>(ElementSearchTextBox);
    }


    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == SelectedCountryCodeProperty)
        {
            SyncSelectedItemFromCode();
        }
    }

    private static CountryMatchType Matches(Country country, string filter)
    {
        // Whitespace-only filters never reach here from BuildItemsWithFilter, because RebuildItems
        // sends blank filters to the grouped build.
        if (string.IsNullOrWhiteSpace(filter)) return CountryMatchType.EmptyFilter;

        CountryMatchType result = CountryMatchType.None;

        // Codes are matched only for filters of one or two characters. For example, with "de" a
        // country whose code is DE gets CodeMatch and Denmark gets StartWith, while "ger" tests
        // names only. A country can hold both flags at once.
        if (filter is { Length: > 0 and <= 2 })
            if (country.IsoCode.StartsWith(filter, StringComparison.OrdinalIgnoreCase))
                result |= CountryMatchType.CodeMatch;

        if (country.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase))
            result |= CountryMatchType.StartWith;

        return result;
    }

    private void OnButtonClick(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not Button button) return;
        // Group headers and any other buttons without a CountryComboBoxItem data context are
        // ignored.
        if (button.DataContext is not CountryComboBoxItem item) return;

        SetValue(SelectedCountryCodeProperty, item.IsoCode);
        SetValue(IsDropDownOpenProperty, false);
        
        SyncSelectedItemFromCode();
    }

    /// <summary>
    /// Countries is copied to an array once, so it is enumerated a single time per rebuild.
    /// </summary>
    private void RebuildItems()
    {
        var countries = Countries?.ToArray() ?? [];

        if (countries.Length == 0)
        {
            UpdateFilteredItems([]);
        }
        else if (string.IsNullOrWhiteSpace(Filter))
        {
            BuildItemsWithGroups(countries);
        }
        else
        {
            BuildItemsWithFilter(countries);
        }
    }

    private void BuildItemsWithGroups(Country[] countries)
    {
        // For example, 3 countries give 3 frequently selected entries and no second group, while
        // 12 give 5 entries followed by 7 sorted by ISO code.
        var frequentlySelectedCountCount = Math.Min(FrequentlySelectedCount, countries.Length);

        var frequentlySelected = countries.Take(frequentlySelectedCountCount).ToArray();

        var others = countries.Skip(frequentlySelectedCountCount).OrderBy(c => c.IsoCode).ToArray();

        var items = new List<ICountryComboBoxItem>();

        // A group header is added only when its group has at least one country.
        if (frequentlySelected.Length != 0)
        {
            items.Add(new CountryComboBoxGroup(LangResources.CountryGroupFrequentlySelected, FrequentlySelectedGroupKey));
            foreach (Country country in frequentlySelected)
            {
                items.Add(new CountryComboBoxItem(country));
            }
        }

        if (others.Length != 0)
        {
            items.Add(new CountryComboBoxGroup(LangResources.CountryGroupAllCountries, AllCountriesGroupKey));
            foreach (Country country in others)
            {
                items.Add(new CountryComboBoxItem(country));
            }
        }

        UpdateFilteredItems(items);
    }

    private void BuildItemsWithFilter(Country[] countries)
    {
        // RebuildItems calls this only when Filter is not blank, so the null-forgiving operator
        // holds.
        var filter = Filter!;

        // Countries with no match are dropped. The rest are sorted by their MatchType value,
        // highest first, and ties are broken by ISO code.
        var matches =
            countries
                .Select(c => new { Country = c, MatchType = Matches(c, filter) })
                .Where(c => c.MatchType != CountryMatchType.None)
                .OrderByDescending(c => c.MatchType)
                .ThenBy(c => c.Country.IsoCode)
                .ToArray();

        var items = new List<ICountryComboBoxItem>();
        foreach (var match in matches)
        {
            items.Add(new CountryComboBoxItem(match.Country));
        }

        UpdateFilteredItems(items);
    }

    /// <summary>
    /// Changes the existing list instead of replacing it, so anything bound to FilteredItems keeps
    /// the same collection. For example, with 6 shown items and 2 new items, slots 0 and 1 are
    /// overwritten and 4 items are removed from index 2. With 4 shown and 6 new, the 4 are
    /// overwritten and 2 are appended.
    /// </summary>
    private void UpdateFilteredItems(IList<ICountryComboBoxItem> items)
    {
        // Diff into the existing FilteredItems collection.
        var list = FilteredItems;
        var common = Math.Min(items.Count, list.Count);

        for (var i = 0; i < common; i++)
        {
            var newValue = items[i];
            if (ReferenceEquals(newValue, list[i])) continue;
            list[i] = newValue;
        }

        var removeCount = list.Count - common;
        if (removeCount > 0)
        {
            list.RemoveRange(common, removeCount);
        }

        var addCount = items.Count - common;
        if (addCount > 0)
        {
            list.AddRange(items.Skip(common));
        }
    }

    private void SyncSelectedItemFromCode()
    {
        // An empty or null code clears the selected country.
        if (string.IsNullOrEmpty(SelectedCountryCode))
        {
            if (SelectedCountry is not null) SetValue(SelectedCountryProperty, null);
            return;
        }

        // Only the items currently in FilteredItems are searched. If the active filter hides the
        // matching country, SelectedCountry keeps its previous value until a rebuild shows that
        // country again.
        var selectedItem = FilteredItems.OfType<CountryComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.IsoCode, SelectedCountryCode, StringComparison.OrdinalIgnoreCase));

        if (selectedItem is not null && SelectedCountry != selectedItem.Country)
        {
            SetValue(SelectedCountryProperty, selectedItem.Country);
        }
    }

    private void OpenCloseDropDownButtonOnClick(object? sender, RoutedEventArgs e)
    {
        // This button only opens the drop-down. Choosing an item closes it.
        if (IsDropDownOpen) return;

        // SetCurrentValue changes the value without replacing a binding on IsDropDownOpen.
        SetCurrentValue(IsDropDownOpenProperty, true);
        _searchTextBox?.Focus();
    }
}
