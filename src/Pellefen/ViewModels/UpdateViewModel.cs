/*
 * Tracks an update run started through GlobalDevices and shows it to the view as five state flags,
 * a percentage and an error list. The constructor subscribes to the GlobalDevices events, and
 * UpdateCommand calls StartUpdate. The events then move the state from Instructions through
 * FindingLoaders and Updating to Complete or Error. Each state change raises all five flag
 * properties, so bound panels switch together.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using PrivoNex.Update;
using ReactiveUI;
using Serilog;
using System;
using System.Reactive;
using System.Text;
using System.Threading;

namespace Pellefen.ViewModels
{
	public class UpdateViewModel : ViewModelBase
	{
		/// <summary>
		/// Starts as Instructions, the enum's first member, until an event sets another state.
		/// </summary>
		private UpdateState _UpdateState;
		private int _Progress;
		private string _Errors;


		public UpdateViewModel()
		{
			UpdateCommand = ReactiveCommand.Create(Update);
			CloseCommand = ReactiveCommand.Create<Window>(WindowClose);

			GlobalDevices.UpdateFindingLoaders += GlobalDevices_UpdateFindingLoaders;
			GlobalDevices.UpdateStarted += GlobalDevices_UpdateStarted;
			GlobalDevices.ProgressChanged += GlobalDevices_ProgressChanged;
			GlobalDevices.UpdateComplete += GlobalDevices_UpdateComplete;
		}

		private enum UpdateState
		{
			Instructions,
			FindingLoaders,
			Updating,
			Complete,
			Error
		}

		public bool UpdateStateIsInstructions
		{
			get { return _UpdateState == UpdateState.Instructions; }
		}

		public bool UpdateStateIsFindingLoaders
		{
			get { return _UpdateState == UpdateState.FindingLoaders; }
		}

		public bool UpdateStateIsUpdating
		{
			get { return _UpdateState == UpdateState.Updating; }
		}

		public bool UpdateStateIsComplete
		{
			get { return _UpdateState == UpdateState.Complete; }
		}

		public bool UpdateStateIsError
		{
			get { return _UpdateState == UpdateState.Error; }
		}

		public int Progress
		{
			get { return _Progress; }
		}

		public string ProgressText
		{
			get { return string.Format("{0}%", _Progress); }
		}

		public string Errors
		{
			get { return _Errors; }
		}

		public ReactiveCommand<Unit, Unit> UpdateCommand { get; }

		public ReactiveCommand<Window, Unit> CloseCommand { get; }

		private void Update()
		{
			GlobalDevices.StartUpdate();
		}

		/// <summary>
		/// Does the same deferred hide-then-close as the other dialogs, using the window passed as
		/// the command parameter.
		/// </summary>
		private void WindowClose(Window window)
		{
			// the delay allows the button that was clicked to animate before the window hides
			Avalonia.Threading.Dispatcher.UIThread.Post(() =>
			{
				Thread.Sleep(5);
				window.Hide();
				window.Close();
			});
		}

		/// <summary>
		/// Raises every flag and not just the new one, because the previous state's flag also turns
		/// false.
		/// </summary>
		private void SetUpdateState(UpdateState state)
		{
			_UpdateState = state;
			this.RaisePropertyChanged(nameof(UpdateStateIsInstructions));
			this.RaisePropertyChanged(nameof(UpdateStateIsFindingLoaders));
			this.RaisePropertyChanged(nameof(UpdateStateIsUpdating));
			this.RaisePropertyChanged(nameof(UpdateStateIsComplete));
			this.RaisePropertyChanged(nameof(UpdateStateIsError));
		}

		private void GlobalDevices_UpdateFindingLoaders(object sender, EventArgs e)
		{
			Log.Information("GlobalDevices_UpdateFindingLoaders");
			SetUpdateState(UpdateState.FindingLoaders);
		}

		private void GlobalDevices_UpdateStarted(object sender, EventArgs e)
		{
			Log.Information("GlobalDevices_UpdateStarted");
			SetUpdateState(UpdateState.Updating);
		}

		private void GlobalDevices_ProgressChanged(object sender, ProgressEventArgs e)
		{
			// Progress arrives as a fraction and the cast truncates it. For example, 0.456 becomes
			// 45 and ProgressText shows "45%".
			_Progress = (int)(e.Progress * 100);
			Log.Information("GlobalDevices_ProgressChanged {Progress}", _Progress);
			this.RaisePropertyChanged(nameof(Progress));
			this.RaisePropertyChanged(nameof(ProgressText));
		}

		private void GlobalDevices_UpdateComplete(object sender, EventArgs e)
		{
			Log.Information("GlobalDevices_UpdateComplete");
			// A null or empty error list counts as success. Otherwise each error becomes its own
			// "- " line ending in a newline, so two errors give two lines.
			if (GlobalDevices.UpdateErrors == null || GlobalDevices.UpdateErrors.Count == 0)
			{
				SetUpdateState(UpdateState.Complete);
			}
			else
			{
				SetUpdateState(UpdateState.Error);
				StringBuilder sb = new StringBuilder();
				foreach (string error in GlobalDevices.UpdateErrors)
				{
					sb.AppendFormat("- {0}\n", error);
				}
				_Errors = sb.ToString();
				this.RaisePropertyChanged(nameof(Errors));
			}
		}
	}
}
