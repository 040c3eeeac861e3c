using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace IxraRia.Presentation.Controls.Layout;

/// <summary>
/// Keeps grid columns of one <c>Group</c> equally wide across grids that share no parent (e.g. a page header and
/// the rows of a list under it): every column of a group gets, as its minimum width, the widest natural width
/// among the group's columns. A grid takes part when <c>IsEnabled</c> is set on it.
/// </summary>
public sealed class SharedSizeColumns
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<SharedSizeColumns, Grid, bool>("IsEnabled");

    public static readonly AttachedProperty<string?> GroupProperty =
        AvaloniaProperty.RegisterAttached<SharedSizeColumns, ColumnDefinition, string?>("Group");

    private static readonly Dictionary<string, List<WeakReference<ColumnDefinition>>> Groups = new();

    static SharedSizeColumns()
    {
        IsEnabledProperty.Changed.AddClassHandler<Grid>((grid, e) =>
        {
            if (e.GetNewValue<bool>())
            {
                grid.LayoutUpdated += (_, _) => Share(grid);
            }
        });
    }

    public static bool GetIsEnabled(Grid grid) => grid.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(Grid grid, bool value) => grid.SetValue(IsEnabledProperty, value);

    public static string? GetGroup(ColumnDefinition column) => column.GetValue(GroupProperty);

    public static void SetGroup(ColumnDefinition column, string? value) => column.SetValue(GroupProperty, value);

    private static void Share(Grid grid)
    {
        if (!GetIsEnabled(grid) || !grid.IsAttachedToVisualTree())
        {
            return;
        }

        foreach (var column in grid.ColumnDefinitions)
        {
            if (GetGroup(column) is not { } group)
            {
                continue;
            }

            var members = Register(group, column);
            var width = members.Max(member => member.ActualWidth);
            foreach (var member in members.Where(member => member.MinWidth < width))
            {
                member.MinWidth = width;
            }
        }
    }

    private static List<ColumnDefinition> Register(string group, ColumnDefinition column)
    {
        if (!Groups.TryGetValue(group, out var references))
        {
            Groups[group] = references = new List<WeakReference<ColumnDefinition>>();
        }

        var members = new List<ColumnDefinition>();
        references.RemoveAll(reference => !reference.TryGetTarget(out _));
        foreach (var reference in references)
        {
            if (reference.TryGetTarget(out var member))
            {
                members.Add(member);
            }
        }

        if (!members.Contains(column))
        {
            references.Add(new WeakReference<ColumnDefinition>(column));
            members.Add(column);
        }

        return members;
    }
}
