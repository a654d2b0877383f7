/*
 * Provides status enums for results and SD card count checks, and keeps the display awake by
 * running caffeinate -d through /bin/sh in an NSTask held in one static field.
 * SetThreadExecutionState starts that task, and EndThreadExecutionState later stops and disposes
 * it.
 */
using Foundation;

namespace mapUpdate
{
    ///<summary>Macツール向けのAPIの実装クラス</summary>
    internal class macApi
    {
        #region 情報表示インタフェース


        public enum ResultStatus
        {
            Completed,
            Failed,
            Stoped,
            Continue
        }

        #endregion

        #region SDカード枚数チェック

        //SD枚数チェック
        public enum SDCheckStatus
        {
            /// <summary>
            /// The explicit values 0 to 2 fix the numeric form of each status.
            /// </summary>
            Completed = 0, // 成功
            Failed = 1, // 失敗
            Continue = 2,   // 継続
        };
        #endregion //SD枚数チェック

        /// <summary>
        /// Null until SetThreadExecutionState runs, which is why the end call checks it before
        /// stopping the task.
        /// </summary>
        private static NSTask _task;

        /// <summary>スリーブ禁止</summary>
        /// <remarks>ツール起動中にcaffeinateを実行してディスプレイがスリープしないようにする</remarks>
        public static void SetThreadExecutionState()
        {
            // スリープ禁止
            const string Cmd = "/bin/sh";
            string[] NtArgs = { "-c", "caffeinate -d" }; // -d Create an assertion to prevent the display from sleeping.

            _task = new NSTask();
            _task.LaunchPath = Cmd;
            _task.Arguments = NtArgs;
            _task.Launch();
        }

        /// <summary>スリープ解除を行う</summary>
        public static void EndThreadExecutionState()
        {
            //caffeinate をプロセス停止する.
            if (_task != null)
            {
                _task.Terminate();
                _task.Dispose();
            }
        }
    }
}
