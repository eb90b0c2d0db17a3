/*
 * Runs an action repeatedly, or once after a delay, with a System.Timers.Timer. Its Elapsed
 * handler runs on a thread-pool thread, not on Unity's main thread. Disposing the returned timer
 * stops any further calls.
 */
using System;
using UnityEngine;

public static class Util {

	/// <summary>
	/// setIntervalの実装。指定した時間ごとに処理を実行する。
	/// </summary>
	/// <param name="method">実行したい処理</param>
	/// <param name="delayInMilliseconds">呼び出し間隔（ミリ秒）</param>
	public static IDisposable SetInterval(Action method, int delayInMilliseconds) {
		System.Timers.Timer timer = new System.Timers.Timer(delayInMilliseconds);
		timer.Elapsed += (source, e) => { method(); };
		timer.Start();

		return timer;
	}

	/// <summary>
	/// setTimeoutの実装。指定した時間後の処理を実行する。
	/// </summary>
	/// <param name="method">実行したい処理</param>
	/// <param name="delayInMilliseconds">呼び出し間隔（ミリ秒）</param>
	public static IDisposable SetTimeout(Action method, int delayInMilliseconds) {
		System.Timers.Timer timer = new System.Timers.Timer(delayInMilliseconds);
		timer.Elapsed += (source, e) => { method(); };
		// AutoReset false makes the timer fire only once; SetInterval keeps the default of true,
		// so it repeats.
		timer.AutoReset = false;
		timer.Start();

		return timer;
	}
}
