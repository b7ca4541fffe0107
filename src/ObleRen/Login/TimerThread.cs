/*
 * Keeps a server session alive by calling LoginService.keepOnline through RemoteInvoker from a
 * thread-pool timer every five minutes. StartKeepOnline replaces any running timer with one bound
 * to the given connection, and EndKeepOnline disposes it. Both, like IsRunning, take the same
 * lock, so the single static timer field is never read while another thread is swapping it.
 */
using System;
using System.Threading;
using FingertipDataAddin.WebClient;

namespace ObleRen.Login
{
    /// <summary>
    /// 保持在线：登录后每 5 分钟调用一次 LoginService.keepOnline，退出时停止。
    /// </summary>
    public static class TimerThread
    {
        private static readonly object locker = new object();
        /// <summary>
        /// Null means stopped; it is only read or written while locker is held.
        /// </summary>
        private static Timer timer;

        /// <summary>
        /// 调用间隔（毫秒）：5 分钟。
        /// </summary>
        private const int Interval = 5 * 60 * 1000;

        public static bool IsRunning
        {
            get
            {
                lock (locker)
                {
                    return timer != null;
                }
            }
        }

        /// <summary>
        /// 启动计时器；已在运行时先停止旧的，再以 conn 重新开始。
        /// </summary>
        public static void StartKeepOnline(WebConnect conn)
        {
            lock (locker)
            {
                StopTimer();
                // The due time equals the period, so the first keepOnline call comes five minutes
                // after starting, not at once; conn travels to KeepOnline as the callback state.
                timer = new Timer(KeepOnline, conn, Interval, Interval);
            }
        }

        /// <summary>
        /// 停止计时器，未启动时什么也不做。
        /// </summary>
        public static void EndKeepOnline()
        {
            lock (locker)
            {
                StopTimer();
            }
        }

        /// <summary>
        /// Callers must already hold locker, because this method does not lock. Disposing stops
        /// later ticks, but a call that is already running still finishes.
        /// </summary>
        private static void StopTimer()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        private static void KeepOnline(object state)
        {
            try
            {
                RemoteInvoker.InvokeMethod((WebConnect)state, "LoginService", "keepOnline");
            }
            catch (Exception)
            {
                //保持在线失败不提示，下次调用服务时会重新登录
            }
        }
    }
}
