/*
 * Raises OnMeasure after each measure pass and OnArrange during each arrange pass. Both overrides
 * return the size from their base call, so subscribers can react to layout without changing it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Fendelix.Phone.ViewComponents
{
    public class EmptyArranger : Control
    {
        public event Action OnArrange;
        public event Action OnMeasure;

        protected override Size MeasureOverride(Size availableSize)
        {
            Size s = base.MeasureOverride(availableSize);
            // The handler runs only after the base measure has finished.
            if (OnMeasure != null)
                OnMeasure();
            return s;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Size s = base.MeasureOverride(finalSize);
            if (OnArrange != null)
                OnArrange();
            return s;
        }        
    }
}
