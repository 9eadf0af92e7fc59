/*
 * Progress record for asynchronous online calls: Fail or Succeed sets progress to 1, and callers
 * poll isDone, then read success and message.
 */
using UnityEngine;

namespace Dallalor.Online {
    public class OnlineActionStatus
    {
        public string message;
        public bool isDone{ get { return progress >= 1; } }
        public bool success;
        public float progress;

        public void Fail(string message) {
            this.success = false;
            this.progress = 1;
            this.message = "failed:" + message;

            Core.WSDebug.LogWarning("OnlineAction Failure: " + message);
        }

        public void Succeed(string message = "") {
            this.success = true;
            this.progress = 1;

            this.message = message;
        }
    }
}
