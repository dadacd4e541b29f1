// Stand-in for the Steam client API (namespace Steamworks), written from the game's calls:
// callbacks and call results, delivered by SteamAPI.RunCallbacks like the client's pump.
using System;
using System.Collections.Generic;

namespace Steamworks {
	/// <summary>A handler for every callback of type T posted by the client.</summary>
	public sealed class Callback<T> {
		static readonly List<Callback<T>> registered = new List<Callback<T>>();
		readonly Action<T> handler;

		Callback(Action<T> handler) {
			this.handler = handler;
		}

		public static Callback<T> Create(Action<T> handler) {
			Callback<T> callback = new Callback<T>(handler);
			registered.Add(callback);
			return callback;
		}

		internal static void Dispatch(T data) {
			foreach (Callback<T> callback in registered.ToArray())
				callback.handler(data);
		}
	}

	/// <summary>A handler for the result of one asynchronous call; setting another call replaces the earlier one.</summary>
	public sealed class CallResult<T> {
		static readonly Dictionary<ulong, CallResult<T>> waiting = new Dictionary<ulong, CallResult<T>>();
		readonly Action<T, bool> handler;
		ulong call;

		CallResult(Action<T, bool> handler) {
			this.handler = handler;
		}

		public static CallResult<T> Create(Action<T, bool> handler) {
			return new CallResult<T>(handler);
		}

		public void Set(SteamAPICall_t hAPICall) {
			if (call != 0)
				waiting.Remove(call);
			call = hAPICall.Value;
			if (call != 0)
				waiting[call] = this;
		}

		internal static void Complete(ulong call, T data) {
			CallResult<T> result;
			if (waiting.Remove(call, out result)) {
				result.call = 0;
				result.handler(data, false);
			}
		}
	}
}
