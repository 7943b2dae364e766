/*
 * Adjusts the timer resolution before any window opens, then runs Form1 on the single-threaded
 * apartment main thread until the form closes.
 */
using Dalravik.Concurrent;
using System;
using System.Windows.Forms;

namespace Adapter.Test
{
    static class Program
    {
        /// <summary>
        /// 해당 응용 프로그램의 주 진입점입니다.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // 타이머 해상도조정
            LockUtils.ClockResOn(1);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
