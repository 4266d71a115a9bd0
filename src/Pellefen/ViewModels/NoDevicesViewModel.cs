/*
 * Shows three choices when no devices are found. Each command runs the matching callback the
 * caller supplied and then closes the window that was passed as the command parameter.
 */
using Avalonia.Threading;
using ReactiveUI;
using System;
using System.Threading;

namespace Pellefen.ViewModels
{
	public class NoDevicesViewModel : ViewModelBase
	{
		/// <summary>
		/// The creator supplies these callbacks. Each one runs before its window closes, so the
		/// caller reacts before the dialog goes away.
		/// </summary>
		private Action _Retry;
		private Action _Close;
		private Action _Demo;

		public NoDevicesViewModel(Action retry, Action close, Action demo)
		{
			_Retry = retry;
			_Close = close;
			_Demo = demo;

			// The view passes its own window as the command parameter, and WindowClose calls
			// methods on it.
			RetryCommand = ReactiveCommand.Create<Avalonia.Controls.Window>(Retry);
			CloseCommand = ReactiveCommand.Create<Avalonia.Controls.Window>(Close);
			DemoCommand = ReactiveCommand.Create<Avalonia.Controls.Window>(Demo);
		}

		public ReactiveCommand<Avalonia.Controls.Window, System.Reactive.Unit> RetryCommand { get; }

		public ReactiveCommand<Avalonia.Controls.Window, System.Reactive.Unit> CloseCommand { get; }

		public ReactiveCommand<Avalonia.Controls.Window, System.Reactive.Unit> DemoCommand { get; }

		private void Retry(Avalonia.Controls.Window window)
		{
			_Retry();
			WindowClose(window);
		}

		private void Close(Avalonia.Controls.Window window)
		{
			_Close();
			WindowClose(window);
		}

		private void Demo(Avalonia.Controls.Window window)
		{
			_Demo();
			WindowClose(window);
		}

		/// <summary>
		/// Posting the work defers the hide until the current click handling returns. Hide runs
		/// before Close.
		/// </summary>
		private void WindowClose(Avalonia.Controls.Window window)
		{
			// the delay allows the button that was clicked to animate before the window hides
			Avalonia.Threading.Dispatcher.UIThread.Post(() =>
			{
				Thread.Sleep(5);
				window.Hide();
				window.Close();
			});
		}
	}
}
