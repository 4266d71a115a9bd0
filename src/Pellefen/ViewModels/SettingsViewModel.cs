/*
 * Exposes settings for the first dome in GlobalDevices. Apply forwards to that dome's settings
 * view model, and OK applies and then closes the given window.
 */
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Reactive;

namespace Pellefen.ViewModels
{
	public class SettingsViewModel : ViewModelBase
	{
		private DomeSettingsViewModel _DomeSettingsViewModel = null;


		public SettingsViewModel()
		{
			// Construction throws when there is no dome, so callers must make sure a dome exists
			// first.
			if (GlobalDevices.Domes == null || GlobalDevices.Domes.Count == 0)
			{
				throw new InvalidOperationException("No domes!");
			}

			ApplyCommand = ReactiveCommand.Create(Apply);
			OKCommand = ReactiveCommand.Create<Window>(OK);

			// Only Domes[0] is edited, and any further domes are ignored.
			_DomeSettingsViewModel = new DomeSettingsViewModel(GlobalDevices.Domes[0]);
		}


		public DomeSettingsViewModel DomeSettingsViewModel
		{
			get { return _DomeSettingsViewModel; }
		}


		public ReactiveCommand<Unit, Unit> ApplyCommand { get; }
		private void Apply()
		{
			_DomeSettingsViewModel.Apply();
		}

		public ReactiveCommand<Window, Unit> OKCommand { get; }
		private void OK(Window window)
		{
			Apply();
			window.Close();
		}
	}
}
