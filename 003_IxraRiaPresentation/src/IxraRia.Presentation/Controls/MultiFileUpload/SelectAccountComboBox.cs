/*
 * Implements a searchable account picker whose drop-down shows either a grouped list or a ranked
 * search result, both kept in the single FilteredItems collection. Once the control is loaded,
 * changes to Filter (after a 100 ms throttle) and to the Accounts and RecentAccounts collections
 * all lead to RebuildItems on the main thread. With an empty or whitespace filter, recent accounts
 * come first under one header and the rest are sorted by name under another. Otherwise each
 * account is scored against the filter words and its code. Clicking an item button in the popup
 * selects that account and closes the drop-down, and closing always clears the filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using ReactiveUI;
using IxraRia.Core.Domain.Helpers;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.ViewModels.Uploads;

namespace IxraRia.Presentation.Controls.MultiFileUpload
{
    /// <summary>
    /// Searchable, grouped account picker: a toggle button opens a popup that hosts a
    /// filter box plus a grouped list (Frequently selected / All accounts) that filters
    /// while typing.
    /// </summary>
    [TemplatePart(ElementPopup, typeof(Popup), IsRequired = true)]
    [TemplatePart(ElementSearchTextBox, typeof(TextBox), IsRequired = true)]
    public partial class SelectAccountComboBox : TemplatedControl
    {
        private const string FrequentlySelectedGroupKey = "FrequentlySelected";
        private const string AllAccountsGroupKey = "AllAccounts";
        private const string ElementOpenCloseDropDownButton = "PART_OpenCloseDropDownButton";
        private const string ElementPopup = "PART_Popup";
        private const string ElementSearchTextBox = "PART_SearchTextBox";
        /// <summary>
        /// Matching ignores case and diacritics, so "e" matches "é" and "A" matches "a".
        /// </summary>
        private const CompareOptions FilterCompareOptions = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

        private ToggleButton _openCloseDropDownButton = null!;
        private Popup _popup = null!;
        private TextBox _searchTextBox = null!;
        /// <summary>
        /// Holds the subscriptions made in OnLoaded; it is cleared, not disposed, so the control
        /// can subscribe again after being unloaded and loaded again.
        /// </summary>
        private readonly CompositeDisposable _disposables = new();

        public SelectAccountComboBox()
        {
            // Gives FilteredItems a list from the start, because UpdateFilteredItems only edits
            // that list in place and never replaces it.
            SetCurrentValue(FilteredItemsProperty, new AvaloniaList<IAccountComboBoxItem>());
        }

        public static readonly StyledProperty<IEnumerable<AccountViewModel>> AccountsProperty =
            AvaloniaProperty.Register<SelectAccountComboBox, IEnumerable<AccountViewModel>>(nameof(Accounts));

        public static readonly StyledProperty<IEnumerable<AccountViewModel>> RecentAccountsProperty =
            AvaloniaProperty.Register<SelectAccountComboBox, IEnumerable<AccountViewModel>>(nameof(RecentAccounts));

        /// <summary>
        /// Defaults to two-way binding, so picking an item updates the bound view-model property.
        /// </summary>
        public static readonly StyledProperty<AccountViewModel?> SelectedAccountProperty =
            AvaloniaProperty.Register<SelectAccountComboBox, AccountViewModel?>(
                nameof(SelectedAccount),
                defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

        public static readonly StyledProperty<AvaloniaList<IAccountComboBoxItem>> FilteredItemsProperty =
            AvaloniaProperty.Register<SelectAccountComboBox, AvaloniaList<IAccountComboBoxItem>>(nameof(FilteredItems));

        /// <summary>
        /// Two-way by default; the template's search box is expected to bind here, and every change
        /// feeds the throttled rebuild.
        /// </summary>
        public static readonly StyledProperty<string?> FilterProperty =
            AvaloniaProperty.Register<SelectAccountComboBox, string?>(
                nameof(Filter),
                defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

        public static readonly StyledProperty<string?> WatermarkProperty =
            AvaloniaProperty.Register<SelectAccountComboBox, string?>(nameof(Watermark));

        public static readonly StyledProperty<bool> IsDropDownOpenProperty =
            AvaloniaProperty.Register<SelectAccountComboBox, bool>(nameof(IsDropDownOpen));

        /// <summary>
        /// Positive infinity means the drop-down height is not capped by default.
        /// </summary>
        public static readonly StyledProperty<double> MaxDropDownHeightProperty =
            AvaloniaProperty.Register<SelectAccountComboBox, double>(nameof(MaxDropDownHeight), double.PositiveInfinity);

        /// <summary>
        /// NaN leaves the width to layout instead of fixing it.
        /// </summary>
        public static readonly StyledProperty<double> DropDownWidthProperty =
            AvaloniaProperty.Register<SelectAccountComboBox, double>(nameof(DropDownWidth), double.NaN);

        public IEnumerable<AccountViewModel>? Accounts
        {
            get => GetValue(AccountsProperty);
            set => SetValue(AccountsProperty, value);
        }

        public IEnumerable<AccountViewModel>? RecentAccounts
        {
            get => GetValue(RecentAccountsProperty);
            set => SetValue(RecentAccountsProperty, value);
        }

        public AccountViewModel? SelectedAccount
        {
            get => GetValue(SelectedAccountProperty);
            set => SetValue(SelectedAccountProperty, value);
        }

        public AvaloniaList<IAccountComboBoxItem> FilteredItems
        {
            get => GetValue(FilteredItemsProperty);
            private set => SetValue(FilteredItemsProperty, value);
        }

        public string? Filter
        {
            get => GetValue(FilterProperty);
            set => SetValue(FilterProperty, value);
        }

        public string? Watermark
        {
            get => GetValue(WatermarkProperty);
            set => SetValue(WatermarkProperty, value);
        }

        public bool IsDropDownOpen
        {
            get => GetValue(IsDropDownOpenProperty);
            set => SetValue(IsDropDownOpenProperty, value);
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

        /// <summary>
        /// Looks up the first account with this id; if Accounts is null or no id matches, the
        /// current selection stays as it is.
        /// </summary>
        internal void SelectAccountById(long id)
        {
            var account = Accounts?.FirstOrDefault(a => a.Id == id);
            if (account != null)
            {
                // SetCurrentValue changes the value without replacing any binding set on the
                // property.
                SetCurrentValue(SelectedAccountProperty, account);
            }
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new SelectAccountComboBoxAutomationPeer(this);
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);

            // WhenAnyValue also emits the current filter, so an initial rebuild follows after the
            // throttle; bursts of typing within 100 ms cause one rebuild.
            this.WhenAnyValue(x => x.Filter)
                .Throttle(FilterThrottleDueTime)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => RebuildItems())
                .DisposeWith(_disposables);

            // Rebuilds when either collection property is replaced or when the current collection
            // raises CollectionChanged.
            Observable.Merge(
                    ObserveCollectionChanges(this.WhenAnyValue(x => x.Accounts)),
                    ObserveCollectionChanges(this.WhenAnyValue(x => x.RecentAccounts)))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => RebuildItems())
                .DisposeWith(_disposables);
        }

        protected override void OnUnloaded(RoutedEventArgs e)
        {
            // Disposing here unhooks the filter and collection subscriptions while the control is
            // off the visual tree.
            _disposables.Clear();

            base.OnUnloaded(e);
        }

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);

            // NameScope.Get throws if a named part is missing from the template.
            _openCloseDropDownButton = e.NameScope.Get<ToggleButton>(ElementOpenCloseDropDownButton);
            _openCloseDropDownButton.Click += OpenCloseDropDownButtonOnClick;

            _popup = e.NameScope.Get<Popup>(ElementPopup);
            // Clicks from the item buttons bubble up to the popup, so one handler serves every
            // list item.
            _popup.AddHandler(Button.ClickEvent, OnItemButtonClick);

            _searchTextBox = e.NameScope.Get<TextBox>(ElementSearchTextBox);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == IsDropDownOpenProperty)
            {
                // clear out the filter on close
                if (!change.GetNewValue<bool>())
                {
                    // Resetting Filter to null triggers the throttled rebuild, which brings back
                    // the grouped list for the next opening.
                    SetCurrentValue(FilterProperty, null);
                }
            }
        }

        /// <summary>
        /// Turns a stream of collection references into a stream of change signals: one signal each
        /// time a new collection arrives, plus one per CollectionChanged event when the collection
        /// supports it.
        /// </summary>
        private static IObservable<Unit> ObserveCollectionChanges(
            IObservable<IEnumerable<AccountViewModel>?> collectionSource)
        {
            return collectionSource
                .Select(collection => (collection is INotifyCollectionChanged notifying
                            ? Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                                    x => notifying.CollectionChanged += x,
                                    x => notifying.CollectionChanged -= x)
                                .Select(_ => Unit.Default)
                            : Observable.Empty<Unit>())
                    .StartWith(Unit.Default))
                .Switch();
        }

        /// <summary>
        /// Scores one account: every filter word must equal a name word (full) or be a prefix of
        /// one (partial) for NameMatch; CodeMatch is separate and checks the whole filter text
        /// inside the code.
        /// </summary>
        private static AccountMatchResult Match(AccountViewModel account, string? filter, string[] filterWords)
        {
            AccountMatchType matchType = AccountMatchType.None;
            var fullMatchCount = 0;
            var partialMatchCount = 0;
            // Example: with name words "North" and "Bank", the words "north" and "ba" give one
            // full and one partial match and therefore NameMatch.
            foreach (var filterWord in filterWords)
            {
                if (account.NameWords.Any(nameWord => WordEquals(nameWord, filterWord)))
                {
                    fullMatchCount++;
                }
                else if (account.NameWords.Any(nameWord => WordStartsWith(nameWord, filterWord)))
                {
                    partialMatchCount++;
                }
                else
                {
                    // One word with no hit cancels the name match completely, so "north xyz" gives
                    // counts 0 and 0 for that account.
                    fullMatchCount = 0;
                    partialMatchCount = 0;
                    break;
                }
            }

            // All filter words must match as a whole (full) or prefix of a word (starts-with).
            if (filterWords.Length > 0 && fullMatchCount + partialMatchCount == filterWords.Length)
            {
                matchType |= AccountMatchType.NameMatch;
            }

            // filter is not null here, because this path runs only when Filter has non-whitespace
            // text.
            if (!string.IsNullOrEmpty(account.Code) && CodeContains(account.Code, filter!))
            {
                matchType |= AccountMatchType.CodeMatch;
            }

            return new AccountMatchResult(matchType, fullMatchCount, partialMatchCount);
        }

        /// <summary>
        /// Delay used by Throttle in OnLoaded to group keystrokes before rebuilding.
        /// </summary>
        private static readonly TimeSpan FilterThrottleDueTime = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Invariant culture makes comparisons behave the same whatever the current UI culture is.
        /// </summary>
        private static readonly CompareInfo FilterCompareInfo = CultureInfo.InvariantCulture.CompareInfo;

        private static bool WordEquals(string nameWord, string filterWord)
        {
            return FilterCompareInfo.Compare(nameWord, filterWord, FilterCompareOptions) == 0;
        }

        private static bool WordStartsWith(string nameWord, string filterWord)
        {
            return FilterCompareInfo.IsPrefix(nameWord, filterWord, FilterCompareOptions);
        }

        private static bool CodeContains(string code, string filter)
        {
            return FilterCompareInfo.IndexOf(code, filter, FilterCompareOptions) >= 0;
        }

        private void OnItemButtonClick(object? sender, RoutedEventArgs e)
        {
            // Ignores clicks whose source is not a button bound to an account item, such as group
            // headers or other buttons in the popup.
            if (e.Source is not Button { DataContext: AccountComboBoxItem itemViewModel })
            {
                return;
            }

            SetCurrentValue(SelectedAccountProperty, itemViewModel.Account);
            SetCurrentValue(IsDropDownOpenProperty, false);
        }

        private void RebuildItems()
        {
            // Takes a snapshot of Accounts so that a single rebuild works on one fixed sequence.
            var accounts = (Accounts ?? Array.Empty<AccountViewModel>()).ToArray();
            if (accounts.Length == 0)
            {
                UpdateFilteredItems([]);
                return;
            }

            if (string.IsNullOrWhiteSpace(Filter))
            {
                UpdateFilteredItems(BuildGroupedItems(accounts));
                return;
            }

            UpdateFilteredItems(BuildFilteredItems(accounts));
        }

        /// <summary>
        /// Example: accounts with ids 1, 2, 3 and recent ids 3, 9 give a frequently selected group
        /// with account 3 (9 has no account and is left out), followed by accounts 1 and 2 in name
        /// order.
        /// </summary>
        private List<IAccountComboBoxItem> BuildGroupedItems(AccountViewModel[] accounts)
        {
            // Recent entries keep their given order and are resolved by id against the
            // accounts (first entry per id); the rest is listed under "All accounts".
            var accountsById = accounts
                .GroupBy(account => account.Id)
                .ToDictionary(group => group.Key, group => group.First());
            var recentAccounts = (RecentAccounts ?? Array.Empty<AccountViewModel>())
                .Select(account => accountsById.GetValueOrDefault(account.Id))
                .OfType<AccountViewModel>()
                .ToArray();

            var recentIds = recentAccounts.Select(account => account.Id).ToHashSet();
            // Accounts already shown as recent are left out of the all-accounts group, so they are
            // not listed twice.
            var sortedAccounts = accounts
                .Where(account => !recentIds.Contains(account.Id))
                .OrderBy(account => account.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();

            var items = new List<IAccountComboBoxItem>();

            // A header is added only when its group has at least one account, so an empty group
            // shows no header.
            if (recentAccounts.Length > 0)
            {
                items.Add(new AccountComboBoxGroup(
                    Assets.Lang.Resources.MultiFileUploadFrequentlySelectedGroup,
                    FrequentlySelectedGroupKey));
                items.AddRange(recentAccounts.Select(account => new AccountComboBoxItem(account)));
            }

            if (sortedAccounts.Length > 0)
            {
                items.Add(new AccountComboBoxGroup(
                    Assets.Lang.Resources.MultiFileUploadAllAccountsGroup,
                    AllAccountsGroupKey));
                items.AddRange(sortedAccounts.Select(account => new AccountComboBoxItem(account)));
            }

            return items;
        }

        /// <summary>
        /// Returns only accounts with some match, with no group headers.
        /// </summary>
        private List<IAccountComboBoxItem> BuildFilteredItems(AccountViewModel[] accounts)
        {
            var filter = Filter;
            var filterWords = AccountHelper.SplitName(filter);

            return [.. accounts
                .Select(account => (Account: account, Result: Match(account, filter, filterWords)))
                .Where(match => match.Result.Type != AccountMatchType.None)
                .OrderByDescending(match => match.Result.Type)
                .ThenByDescending(match => match.Result.FullMatchCount)
                .ThenByDescending(match => match.Result.PartialMatchCount)
                .ThenBy(match => match.Account.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(match => (IAccountComboBoxItem)new AccountComboBoxItem(match.Account))];
        }

        // Replaces the contents of the observable collection with the given items, only
        // touching slots whose item differs.
        private void UpdateFilteredItems(IList<IAccountComboBoxItem> items)
        {
            // Example: 5 existing and 3 new items means slots 0 to 2 are compared and replaced
            // where they differ, then 2 are removed from index 3. With 4 existing and 7 new, 4
            // slots are compared and 3 items are appended.
            var existingItems = FilteredItems;

            var count = Math.Min(items.Count, existingItems.Count);
            for (var i = 0; i < count; i++)
            {
                // Each change fires its own collection notification, so a bound list updates per
                // slot instead of being reset as a whole.
                if (!ReferenceEquals(items[i], existingItems[i]))
                {
                    existingItems[i] = items[i];
                }
            }

            var excessCount = existingItems.Count - count;
            if (excessCount > 0)
            {
                existingItems.RemoveRange(count, excessCount);
            }

            var remaining = items.Count - count;
            if (remaining > 0)
            {
                existingItems.AddRange(items.Skip(count));
            }
        }

        private void OpenCloseDropDownButtonOnClick(object? sender, RoutedEventArgs e)
        {
            // A click while the drop-down is open does not change IsDropDownOpen here.
            if (IsDropDownOpen)
            {
                return;
            }
            SetCurrentValue(IsDropDownOpenProperty, true);
            // Focusing the search box sends typing straight into the filter once the drop-down
            // opens.
            _searchTextBox?.Focus();
        }
    }
}
