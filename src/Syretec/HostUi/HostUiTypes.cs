/*
 * Enums and one interface for the host UI; HostBookCorners is a Flags enum of powers of two that
 * combine with bitwise OR, so TopLeft | BottomRight is 9 and None is 0.
 */
using System;

namespace Syretec.HostUi
{
    [Flags]
    public enum HostBookCorners
    {
        None = 0,
        TopLeft = 1,
        TopRight = 2,
        BottomLeft = 4,
        BottomRight = 8,
    }

    public enum HostBookPage
    {
        Page1,
        Page2,
    }

    public enum HostFocusVariant
    {
        Plate,
        Plaque,
        Tab,
        Row,
        None,
    }

    public enum HostInk
    {
        Ink,
        Muted,
        Caps,
        Rust,
        Cream,
        Keep,
    }

    public enum HostTextRole
    {
        Display,
        Body,
    }

    public interface IHostMotion
    {
        void Settle();
    }
}
