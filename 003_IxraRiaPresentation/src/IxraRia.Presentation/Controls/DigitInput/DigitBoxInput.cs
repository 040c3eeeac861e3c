using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using IxraRia.Presentation.Controls.TextBoxes;
using IxraRia.Presentation.ResourceHelpers;

namespace IxraRia.Presentation.Controls.DigitInput;

public class DigitBoxInput : TemplatedControl
{
    public static readonly StyledProperty<int> LengthProperty =
        AvaloniaProperty.Register<DigitBoxInput, int>(nameof(Length), 6);

    public static readonly StyledProperty<string> MaskProperty =
        AvaloniaProperty.Register<DigitBoxInput, string>(nameof(Mask), "######");

    public static readonly StyledProperty<string> ValueProperty =
        AvaloniaProperty.Register<DigitBoxInput, string>(
            nameof(Value),
            string.Empty,
            defaultBindingMode: BindingMode.TwoWay);

    public static readonly RoutedEvent<RoutedEventArgs> CompletedEvent =
        RoutedEvent.Register<DigitBoxInput, RoutedEventArgs>(
            nameof(Completed),
            RoutingStrategies.Bubble);

    public event EventHandler<RoutedEventArgs> Completed
    {
        add => AddHandler(CompletedEvent, value);
        remove => RemoveHandler(CompletedEvent, value);
    }

    private readonly List<TextBox> _textBoxes = [];
    private bool _isUpdating = false;

    public int Length
    {
        get => GetValue(LengthProperty);
        set => SetValue(LengthProperty, value);
    }

    public string Mask
    {
        get => GetValue(MaskProperty);
        set => SetValue(MaskProperty, value);
    }

    public string Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value.TrimEnd());
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new DigitBoxInputAutomationPeer(this);

    /// <inheritdoc />
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        if (e.NameScope.Find<StackPanel>("PART_Panel") is not { } panel)
        {
            throw new InvalidOperationException("Cannot find part of template 'PART_Panel'.");
        }

        panel.Children.Clear();

        _textBoxes.Clear();

        Value = new(' ', Length);

        for (int i = 0; i < Length; i++)
        {
            var box = CreateDigitBox(i);

            _textBoxes.Add(box);
            panel.Children.Add(box);
        }

        SyncFromValue();

        // Keep the visual boxes in sync when Value is changed externally.
        this.GetObservable(ValueProperty).Subscribe(_ =>
        {
            SyncFromValue();
            FocusFirstEmptyBox();
        });

        // Set focus on the first empty box after rendering, to let the
        // "OnApplyTemplate" function finish properly first.
        Dispatcher.UIThread.Post(FocusFirstEmptyBox);
    }

    private TextBox CreateDigitBox(int index)
    {
        // Create box with initial styling.
        var box = new LanneTecTextBox()
        {
            Width = 64,
            Height = 80,
            MaxLength = 1,
            FontSize = 28,
            FontWeight = FontWeight.Medium,
            Foreground = StaticResourcesCollection.TextTertiaryBrush,
            SelectionBrush = Brushes.Transparent,
            BorderThickness = new Thickness(2),
            Margin = index == 0 ? new Thickness() : new Thickness(4, 0, 0, 0),
            Padding = new Thickness(8, 0, 0, 0),
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };


        AddTextChangedHandler(index, box);
        AddGotFocusHandler(index, box);
        AddKeyDownHandler(index, box);
        AddPasteHandler(index, box);

        return box;
    }

    private void AddKeyDownHandler(int index, LanneTecTextBox box)
    {
       box.AddHandler(InputElement.KeyDownEvent, (sender, args) =>
        {
            if (args.Key != Key.Back)
            {
                return;
            }

            if (!string.IsNullOrEmpty(box.Text))
            {
                box.Text = string.Empty;
                if (index > 0)
                {
                    var prev = _textBoxes[index - 1];
                    prev.Focus();
                    prev.SelectionStart = 1;
                }
            }
            else if (index > 0)
            {
                var prev = _textBoxes[index - 1];
                prev.Text = string.Empty;
                prev.Focus();
                prev.SelectionStart = 1;

                // Update Value here too so Enter after Backspace still works
                char[] chars = Value.PadRight(Length, ' ').ToCharArray();
                chars[index - 1] = ' ';
                Value = new string(chars);
            }

            args.Handled = true;
        },
        RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Intercepts pasting from the clipboard into the box.<br/>
    /// Since TextBox.PasteAsync is private, the handler must set Handled = true to prevent the native paste
    /// (which doesn't know about the mask) from also firing.
    /// </summary>
    private void AddPasteHandler(int index, LanneTecTextBox box)
    {
        box.AddHandler(TextBox.PastingFromClipboardEvent,
            // So we handle the pasting event manually and prevent the native handler (which would
            // bypass the mask logic) from firing. We consume the event and fetch the clipboard
            // ourselves from this handler.
            (sender, args) =>
            {
                args.Handled = true;
                DistributeClipboardAsync(index);
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private async Task DistributeClipboardAsync(int startIndex)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
            {
                return;
            }

            var text = await clipboard.TryGetTextAsync();

            if (!string.IsNullOrEmpty(text))
            {
                PasteText(startIndex, text);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Controls cursor position when boxes are filled in.<br/>
    /// If the total input is already at Length, redirect focus to the last box.<br/>
    /// Otherwise walk forward to the first empty box so partial input is respected.
    /// </summary>
    private void AddGotFocusHandler(int index, LanneTecTextBox box)
    {
        box.GotFocus += (_, __) =>
        {
            bool isFull = Value.Length == Length &&
                          !Value.Any(c => c == ' ');

            if (isFull)
            {
                if (index != Length - 1)
                {
                    // Redirect to the last box.
                    _textBoxes[Length - 1].Focus();
                    return;
                }
            }
            else
            {
                // Redirect to the first empty box.
                for (int j = 0; j < index; j++)
                {
                    if (!string.IsNullOrWhiteSpace(_textBoxes[j].Text))
                    {
                        continue;
                    }

                    _textBoxes[j].Focus();
                    return;
                }
            }

            box.CaretIndex = box.Text?.Length ?? 0;
        };
    }

    /// <summary>
    /// Handles input into fields, namely updating other boxes and making sure no more than
    /// one character is specified in field(s), etc.
    /// </summary>
    private void AddTextChangedHandler(int index, LanneTecTextBox box)
    {
        box.TextChanged += (_, __) =>
        {
            if (_isUpdating)
            {
                return;
            }

            var text = box.Text;

            // If input is empty or not valid, reset TextBox.
            // Note: no need to check the mask as IsValidChar does so automatically.
            if (string.IsNullOrEmpty(text))
            {
                var cleared = Value.PadRight(Length, ' ').ToCharArray();
                cleared[index] = ' ';
                Value = new string(cleared);
                return;
            }

            if (!IsValidChar(index, text[0]))
            {
                box.Text = string.Empty;
                return;
            }

            // Update the stored value.
            var full = Value.PadRight(Length, ' ');

            // If there's no text in the box, assume space (blank). Otherwise use the first character.
            var newChar = text.Length > 0 ? text[0] : ' ';

            // Construct the entire string again.
            var updated = $"{full[..index]}{newChar}{full[(index + 1)..]}";

            // If the constructed string is the same as the value, no need to update, to prevent loops.
            if (updated.Trim() == Value.Trim())
            {
                return;
            }

            Value = updated;

            // Advance focus to next box.
            if (!string.IsNullOrEmpty(text) && index + 1 < _textBoxes.Count)
            {
                _textBoxes[index + 1].Focus();

                _textBoxes[index + 1].SelectionStart = 1;
            }

            CheckCompletion();
        };
    }

    /// <summary>
    /// Handles a clipboard string (such as "1234567") by splitting each character
    /// into the next available box, filling boxes.
    /// </summary>
    /// <param name="startIndex">Box index at which to begin filling.</param>
    /// <param name="input">Raw string from the clipboard.</param>
    private void PasteText(int startIndex, string input)
    {
        char[] chars = input.Where(c => !char.IsWhiteSpace(c)).ToArray();

        var full = Value.PadRight(Length, ' ').ToCharArray();

        for (int i = startIndex, ci = 0; ci < chars.Length && i < Length; ci++)
        {
            char c = chars[ci];
            if (!IsValidChar(i, c))
            {
                continue;
            }

            full[i] = c;
            i++;
        }

        Value = new string(full).TrimEnd();

        SyncFromValue();
        FocusFirstEmptyBox();
        CheckCompletion();
    }

    private void FocusFirstEmptyBox()
    {
        for (int i = 0; i < _textBoxes.Count; i++)
        {
            if (!string.IsNullOrWhiteSpace(_textBoxes[i].Text))
            {
                continue;
            }

            _textBoxes[i].Focus();

            _textBoxes[i].SelectionStart = 1;


            break;
        }
    }


    /// <summary>
    /// Syncs <see cref="_textBoxes"/> from the Value string.
    /// Called at initialization and when Value is changed externally.
    /// </summary>
    private void SyncFromValue()
    {
        _isUpdating = true;

        var padded = Value?.PadRight(Length, ' ') ?? new string(' ', Length);

        for (int i = 0; i < Length; i++)
        {
            if (i >= _textBoxes.Count)
            {
                continue;
            }

            char c = padded[i];
            _textBoxes[i].Text = c == ' ' ? string.Empty : c.ToString();
        }

        _isUpdating = false;
    }


    private bool IsValidChar(int index, char c)
    {
        if (string.IsNullOrEmpty(Mask) || index >= Mask.Length)
        {
            return char.IsDigit(c);
        }

        return Mask[index] switch
        {
            '#' => char.IsDigit(c),
            'A' => char.IsLetter(c),
            '*' => char.IsLetterOrDigit(c),
            _ => false,
        };
    }

    private void CheckCompletion()
    {
        if (Value.Length == Length &&
            !Value.Any(c => c == ' '))
        {
            RaiseEvent(new RoutedEventArgs(CompletedEvent));
        }

        SyncFromValue();
        FocusFirstEmptyBox();
    }
}
