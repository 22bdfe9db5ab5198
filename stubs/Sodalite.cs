// Stand-in for the Sodalite wrist-menu library (Sodalite, Sodalite.Api): the wrist menu's section
// of custom buttons. The host's part presses a button with Click().
using System;
using System.Collections.Generic;

namespace Sodalite
{
    public class ButtonClickEventArgs : EventArgs { }
}

namespace Sodalite.Api
{
    public static class WristMenuAPI
    {
        public static readonly WristMenuSection CustomButtonsSection = new WristMenuSection();
    }

    public class WristMenuSection
    {
        public readonly List<WristMenuButton> Buttons = new List<WristMenuButton>();
    }

    public class WristMenuButton
    {
        private readonly EventHandler<ButtonClickEventArgs> _clickAction;

        public WristMenuButton(string text, EventHandler<ButtonClickEventArgs> clickAction)
        {
            Text = text;
            _clickAction = clickAction;
        }

        public string Text { get; set; }

        public void Click()
        {
            _clickAction?.Invoke(this, new ButtonClickEventArgs());
        }
    }
}
