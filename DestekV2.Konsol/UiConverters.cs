/*
 * Two WPF converters turn a bool into the label KullaniciDto gives for it. Each builds a throwaway
 * KullaniciDto with only that flag set, so the wording lives in one place. Neither converts back.
 */
using System.Globalization;
using System.Windows.Data;
using DestekV2.Shared.Models;

namespace DestekV2.Konsol;

/// <summary>IsAdmin → the caption of the button that toggles it (KullaniciDto.AdminButonText).</summary>
public sealed class AdminToggleTextConverter : IValueConverter
{
    /// <summary>
    /// Any value other than a boxed true, null included, counts as false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        new KullaniciDto { IsAdmin = value is true }.AdminButonText;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>Online → the status label (KullaniciDto.DurumText).</summary>
public sealed class OnlineStatusConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        new KullaniciDto { Online = value is true }.DurumText;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
