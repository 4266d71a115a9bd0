/*
 * Builds the top-level model from the first registered dome, wrapped in a DomeDisplayViewModel
 * that the view reaches through DisplayViewModel.
 */
using System;

namespace Pellefen.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        #region Internal Variables

        private Core.IDome _Dome;
        private DomeDisplayViewModel _Display;

        #endregion

        #region Constructor

        public MainViewModel()
        {
            // Construction fails when no domes are registered, so devices must be set up before
            // this model is created.
            if (GlobalDevices.Domes == null || GlobalDevices.Domes.Count == 0) throw new InvalidOperationException("No domes!");

            // Grab the first dome
            _Dome = GlobalDevices.Domes[0];

            // Create our display model around the dome
            _Display = new DomeDisplayViewModel(_Dome);
        }
        #endregion
        #region Public Properties

        public DomeDisplayViewModel DisplayViewModel
        {
            get { return _Display; }
        }
        #endregion

    }
}
