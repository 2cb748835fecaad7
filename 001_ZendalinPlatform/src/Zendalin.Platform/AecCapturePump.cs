/*
 * Runs an audio capture source on a dedicated background thread and passes each non-empty PCM
 * buffer to a callback until it is stopped or reads stay empty for over three seconds. Start
 * launches that thread from a pool task. Once the loop or the thread launch ends, the end callback
 * runs with null on a normal stop or with the exception's type name on failure. After that the
 * completion task finishes and the cancellation source is disposed. StopAsync cancels and hands
 * back that completion task.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Zendalin.Platform;

internal sealed class AecCapturePump
{
	private readonly Func<IAecCaptureSource> _createSource;

	private readonly Action<byte[]> _onPcm;

	private readonly Action<string?> _onEnded;

	private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

	private readonly TaskCompletionSource _completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

	private int _workerThreadId;

	public AecCapturePump(Func<IAecCaptureSource> create, Action<byte[]> pcm, Action<string?> ended)
	{
		_createSource = create;
		_onPcm = pcm;
		_onEnded = ended;
	}

	public void Start()
	{
		Task.Run(delegate
		{
			StartThread();
		}).ContinueWith(OnStartTaskCompleted, TaskScheduler.Default);
	}

	private void Run()
	{
		_workerThreadId = Environment.CurrentManagedThreadId;
		string failure = null;
		try
		{
			if (_cancellation.IsCancellationRequested)
			{
				return;
			}
			using (IAecCaptureSource source = _createSource())
			{
				Stopwatch stopwatch = Stopwatch.StartNew();
				while (!_cancellation.IsCancellationRequested)
				{
					byte[] pcm = source.Read();
					// Checked again after the blocking Read so that a buffer arriving after Stop
					// is not delivered.
					if (_cancellation.IsCancellationRequested)
					{
						break;
					}
					if (pcm != null && pcm.Length != 0)
					{
						stopwatch.Restart();
						_onPcm(pcm);
						continue;
					}
					// The stopwatch restarts on every non-empty buffer, so this fires only after
					// more than three seconds of continuous empty reads.
					if (stopwatch.Elapsed > TimeSpan.FromSeconds(3L))
					{
						throw new TimeoutException();
					}
					// Waiting on the token's handle instead of sleeping lets a Stop wake the loop
					// at once.
					_cancellation.Token.WaitHandle.WaitOne(10);
				}
				return;
			}
		}
		catch (Exception ex)
		{
			failure = ex.GetType().Name;
			return;
		}
		finally
		{
			try
			{
				// Errors from the end callback are swallowed so the completion task is still set.
				_onEnded(failure);
			}
			catch
			{
			}
			_completion.TrySetResult();
			_cancellation.Dispose();
		}
	}

	public Task StopAsync()
	{
		try
		{
			_cancellation.Cancel();
		}
		catch (ObjectDisposedException)
		{
		}
		// Called from the worker itself, such as inside a callback, it returns at once rather than
		// a task that completes only after this same thread finishes.
		if (Environment.CurrentManagedThreadId != Volatile.Read(in _workerThreadId))
		{
			return _completion.Task;
		}
		return Task.CompletedTask;
	}

	private void StartThread()
	{
		Thread thread = new Thread(Run)
		{
			IsBackground = true,
			Name = "Zendalin echo cancellation"
		};
		// Apartment state can only be set before the thread starts.
		thread.SetApartmentState(ApartmentState.MTA);
		thread.Start();
	}

	private void OnStartTaskCompleted(Task task)
	{
		if (task.IsFaulted)
		{
			try
			{
				_onEnded(task.Exception!.GetBaseException().GetType().Name);
			}
			catch
			{
			}
			_completion.TrySetResult();
			_cancellation.Dispose();
		}
	}
}
