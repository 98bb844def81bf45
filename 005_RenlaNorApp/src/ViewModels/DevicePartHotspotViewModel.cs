/*
 * Lays out one device-part hotspot: a round marker on the device art, a label button, and a
 * two-segment connector between them, on a canvas designed 1236 wide. When the rendered canvas is
 * narrower, the button anchor is scaled around the design centre while the marker is only shifted.
 * The anchor is then forced onto the label's side of the marker. Setters for label, macro and
 * visibility raise notifications for every derived geometry and colour property. The canvas width
 * stays at the design width until SetCanvasWidth supplies another.
 */
using System;
using Avalonia;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenlaNor.App.ViewModels;

public sealed class DevicePartHotspotViewModel : ViewModelBase
{
    /// <summary>
    /// The marker radius sets both the marker's top-left offset and how far from the marker centre
    /// the connector ends.
    /// </summary>
    private const double MarkerRadius = 16.0;
    private const double ButtonLineSpacing = 12.0;
    private const double ConnectorPointRadius = 2.0;
    private const double SingleLineHeight = 32.0;
    private const double MacroLineHeight = 60.0;
    private const double MacroRowExtraWidth = 36.0;

    private string? _description;
    private string? _assignedMacroName;
    private const int MaxAssignedMacroNameChars = 12;
    private bool _showAssignedMacro;
    private bool _isMacroBindingHighlighted;
    private bool _isSelected;
    private string _label = string.Empty;

    /// <summary>Width of the authoritative art-pane design canvas. All design
    /// scaling is relative to this width.</summary>
    internal const double DesignCanvasWidth = 1236;
    /// <summary>
    /// The design centre is half the design canvas width, and narrow-canvas scaling and shifting
    /// are done around it.
    /// </summary>
    private const double DesignCenterX = 618.0;

    public required string Id { get; init; }
    public string? LabelKey { get; init; }
    public required Point ButtonPoint { get; init; }
    public required Point TargetPoint { get; init; }
    /// <summary>
    /// A new label changes the estimated button width, so all geometry is re-announced.
    /// </summary>
    public required string Label
    {
        get => _label;
        set
        {
            if (SetProperty(ref _label, value))
            {
                RaiseGeometryChanged();
            }
        }
    }

    public string? DescriptionKey { get; init; }
    public string? Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public string? AssignedMacroName
    {
        get => _assignedMacroName;
        set
        {
            if (SetProperty(ref _assignedMacroName, value))
            {
                OnPropertyChanged(nameof(AssignedMacroDisplayName));
                RaiseGeometryChanged();
            }
        }
    }

    /// <summary>
    /// Names longer than 12 characters are cut to 12, trailing spaces are trimmed, and "..." is
    /// appended, so a 17-character name shows its first 12 characters plus "...". A null name stays
    /// null.
    /// </summary>
    public string? AssignedMacroDisplayName => AssignedMacroName switch
    {
        { Length: > MaxAssignedMacroNameChars } n => n[..MaxAssignedMacroNameChars].TrimEnd() + "...",
        var n => n,
    };

    public bool ShowAssignedMacro
    {
        get => _showAssignedMacro;
        set
        {
            if (SetProperty(ref _showAssignedMacro, value))
            {
                OnPropertyChanged(nameof(ButtonHeight));
                OnPropertyChanged(nameof(LabelAlignment));
                RaiseGeometryChanged();
            }
        }
    }

    public HorizontalAlignment LabelAlignment => ShowAssignedMacro
        ? HorizontalAlignment.Left
        : HorizontalAlignment.Center;

    public double ButtonHeight => ShowAssignedMacro ? MacroLineHeight : SingleLineHeight;

    /// <summary>
    /// The width is the estimated label width plus 24. With a macro row, the wider of the label and
    /// the macro text plus 36 is used instead, still plus 24.
    /// </summary>
    public double ButtonWidth
    {
        get
        {
            var labelWidth = LabelWidthEstimator.Estimate(Label);

            if (!ShowAssignedMacro)
            {
                return labelWidth + 24;
            }

            var macroWidth = LabelWidthEstimator.Estimate(AssignedMacroDisplayName ?? string.Empty)
                + MacroRowExtraWidth;
            return Math.Max(labelWidth, macroWidth) + 24;
        }
    }

    public HotspotLabelSide LabelSide { get; init; }

    /// <summary>
    /// The path runs horizontally from the connector start to the midpoint, at the button's Y, then
    /// diagonally to the marker's edge. Invariant formatting keeps a dot as the decimal separator,
    /// with up to three decimals.
    /// </summary>
    public string ConnectorPathData
    {
        get
        {
            var startX = ConnectorStartX;
            var bendX = ConnectorMidX;
            var borderPoint = GetConnectorTargetBorderPoint();
            return FormattableString.Invariant(
                $"M {startX:0.###},{ButtonPoint.Y:0.###} L {bendX:0.###},{ButtonPoint.Y:0.###} L {borderPoint.x:0.###},{borderPoint.y:0.###}");
        }
    }

    /// <summary>
    /// On the left side the button's right edge sits 12 left of the anchor; on the right side its
    /// left edge sits 12 right of it. Both results are then clamped into the canvas.
    /// </summary>
    public double ButtonX
    {
        get
        {
            return ClampButtonX(LabelSide == HotspotLabelSide.Left
                ? DisplayButtonPointX - ButtonWidth - ButtonLineSpacing
                : DisplayButtonPointX + ButtonLineSpacing,
                ButtonWidth,
                _canvasWidth);
        }
    }

    /// <summary>
    /// A button at least as wide as the canvas is pinned to 0. Otherwise x stays within
    /// 0..canvasWidth-width, so x=1200 with width 100 on a 1236 canvas becomes 1136.
    /// </summary>
    internal static double ClampButtonX(double x, double width, double canvasWidth)
        => width >= canvasWidth ? 0 : Math.Clamp(x, 0, canvasWidth - width);

    /// <summary>The anchor stays on the label's canvas side of its marker under
    /// any mirrored or transformed marker position, so the connector can never
    /// draw across the button.</summary>
    internal static double ResolveAnchorX(double anchor, double marker, HotspotLabelSide side)
        => side == HotspotLabelSide.Left
            ? Math.Min(anchor, marker - MarkerRadius - 24)
            : Math.Max(anchor, marker + MarkerRadius + 24);

    /// <summary>
    /// Centres the button vertically on ButtonPoint.Y, which is not transformed.
    /// </summary>
    public double ButtonY => ButtonPoint.Y - ButtonHeight / 2.0;

    public double TargetX => DisplayTargetPointX - MarkerRadius;

    public double TargetY => TargetPoint.Y - MarkerRadius;

    public double ConnectorPointX => ConnectorStartX - ConnectorPointRadius;

    public double ConnectorPointY => ButtonPoint.Y - ConnectorPointRadius;

    public double ConnectorPointSize => ConnectorPointRadius * 2;

    /// <summary>
    /// The anchor is scaled, but the marker is only recentred. ResolveAnchorX then keeps the anchor
    /// at least 40 (radius 16 plus 24) from the marker on the label's side.
    /// </summary>
    private double DisplayButtonPointX => ResolveAnchorX(TransformX(ButtonPoint.X), DisplayTargetPointX, LabelSide);

    private double DisplayTargetPointX => RecentreX(TargetPoint.X);

    /// <summary>
    /// The connector starts 12 outside the button edge that faces the marker.
    /// </summary>
    private double ConnectorStartX => LabelSide == HotspotLabelSide.Left
        ? ButtonX + ButtonWidth + ButtonLineSpacing
        : ButtonX - ButtonLineSpacing;

    private double ConnectorMidX => (ConnectorStartX + ConnectorTargetBorderX) / 2.0;

    private double ConnectorTargetBorderX => GetConnectorTargetBorderPoint().x;

    private double ConnectorTargetBorderY => GetConnectorTargetBorderPoint().y;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(ConnectorColor));
                OnPropertyChanged(nameof(MarkerStrokeColor));
                OnPropertyChanged(nameof(ButtonBackgroundColor));
            }
        }
    }

    public bool IsMacroBindingHighlighted
    {
        get => _isMacroBindingHighlighted;
        set
        {
            if (SetProperty(ref _isMacroBindingHighlighted, value))
            {
                OnPropertyChanged(nameof(MarkerStrokeColor));
                OnPropertyChanged(nameof(ButtonBackgroundColor));
            }
        }
    }

    /// <summary>
    /// Selection and macro-binding highlight share one accented look for the marker stroke and the
    /// button background.
    /// </summary>
    private bool IsAccented => IsSelected || IsMacroBindingHighlighted;

    public bool IsAssignable { get; init; } = true;
    public string ConnectorColor => IsSelected ? "#6357FF" : "#6357FF";
    public string MarkerStrokeColor => IsAccented ? "#6357FF" : "#806357FF";
    public string ButtonBackgroundColor => IsAssignable
        ? (IsAccented ? "#2E2471" : "#1E162E")
        : "#171520";
    public string ButtonLabelColor => IsAssignable ? "#FFFFFF" : "#6B6880";

    /// <summary>
    /// Starts at the design width, so positions are untransformed until SetCanvasWidth is called.
    /// </summary>
    private double _canvasWidth = DesignCanvasWidth;

    /// <summary>
    /// TargetX is not raised here, because the marker position depends only on TargetPoint and the
    /// canvas width.
    /// </summary>
    private void RaiseGeometryChanged()
    {
        OnPropertyChanged(nameof(ButtonWidth));
        OnPropertyChanged(nameof(ButtonX));
        OnPropertyChanged(nameof(ButtonY));
        OnPropertyChanged(nameof(ConnectorPathData));
        OnPropertyChanged(nameof(ConnectorPointX));
    }

    /// <summary>Supplies the rendered canvas width.</summary>
    public void SetCanvasWidth(double canvasWidth)
    {
        // Changes smaller than 0.01 are ignored, which avoids notification churn from layout
        // jitter.
        if (Math.Abs(_canvasWidth - canvasWidth) < 0.01) { return; }
        _canvasWidth = canvasWidth;
        OnPropertyChanged(nameof(ConnectorPathData));
        OnPropertyChanged(nameof(ButtonX));
        OnPropertyChanged(nameof(TargetX));
        OnPropertyChanged(nameof(ConnectorPointX));
    }

    /// <summary>
    /// Canvases as wide as the design or wider leave x unchanged. With a 618 canvas the scale is
    /// 0.5, so x=1000 gives (1000-618)*0.5+309 = 500.
    /// </summary>
    private double TransformX(double x)
    {
        if (_canvasWidth >= DesignCanvasWidth)
        {
            return x;
        }

        var scale = _canvasWidth / DesignCanvasWidth;
        return (x - DesignCenterX) * scale + _canvasWidth / 2;
    }

    /// <summary>
    /// This is a shift without scaling. With a 618 canvas, x=1000 gives 1000-618+309 = 691.
    /// </summary>
    private double RecentreX(double x)
    {
        if (_canvasWidth >= DesignCanvasWidth)
        {
            return x;
        }

        return x - DesignCenterX + _canvasWidth / 2;
    }

    /// <summary>
    /// Finds the point on the marker circle facing the button anchor. For dx=30 and dy=40 the
    /// distance is 50, so the point is the centre plus (9.6, 12.8). When the two points coincide,
    /// the marker centre is returned.
    /// </summary>
    private (double x, double y) GetConnectorTargetBorderPoint()
    {
        var dx = DisplayButtonPointX - DisplayTargetPointX;
        var dy = ButtonPoint.Y - TargetPoint.Y;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        if (distance < 0.001)
        {
            return (DisplayTargetPointX, TargetPoint.Y);
        }

        return (DisplayTargetPointX + dx / distance * MarkerRadius,
            TargetPoint.Y + dy / distance * MarkerRadius);
    }
}
