/*
 * Decides, after each server answer, which status to show, when to try next and how far the retry
 * backoff has grown. Ok, NotConnected and NotPaid each have a fixed outcome. Every other kind
 * climbs the waits ladder, stretched by Retry-After when the server asks for longer. ClaimMessage
 * picks the text shown for a failed claim.
 */
using System;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    public sealed class PolicyDecision
    {
        public ZkStatus Status { get; set; }
        public long NextTryMs { get; set; }
        public int BackoffStep { get; set; }
        public bool DeleteToken { get; set; }
        public string Message { get; set; }
    }

    public static class ConnectionPolicy
    {
        // 15s, 1m, 5m, 15m, 1h.
        private static readonly long[] waits = { 15000, 60000, 300000, 900000, 3600000 };

        public static PolicyDecision Apply(ZkStatus state, ApiResult result, int backoffStep, long nowMs)
        {
            PolicyDecision decision = new PolicyDecision
            {
                Status = state,
                BackoffStep = backoffStep,
                NextTryMs = nowMs,
            };
            if (result.Kind == ApiKind.Ok)
            {
                decision.Status = ZkStatus.Connected;
                decision.BackoffStep = 0;
                // Times are in milliseconds. NotConnected below sets the next try to
                // long.MaxValue, so no clock value reaches it, and also asks for the token to be
                // deleted.
                decision.NextTryMs = nowMs + 300000;
                return decision;
            }
            if (result.Kind == ApiKind.NotConnected)
            {
                decision.Status = ZkStatus.NotConnected;
                decision.DeleteToken = true;
                decision.Message = "This PC was disconnected. Make a new code on portal.example → Cabinet → Platforms → NinjaTrader 8 and paste it here.";
                decision.NextTryMs = long.MaxValue;
                return decision;
            }
            if (result.Kind == ApiKind.NotPaid)
            {
                decision.Status = ZkStatus.Paused;
                decision.NextTryMs = nowMs + 3600000;
                return decision;
            }
            // Worked case: step 0 with Offline waits 15 s and returns step 1. Step 0 with TooMany
            // is raised to step 1, waits 60 s and returns 2. At step 4 the wait stays 1 h and the
            // step stays 4. A Retry-After of 120 s at step 1 lengthens the wait to 120 s, but a
            // shorter one never shortens it.
            int step = Math.Max(0, Math.Min(backoffStep, waits.Length - 1));
            if (result.Kind == ApiKind.TooMany || result.Kind == ApiKind.TooManyTries)
                step = Math.Max(step, 1);
            long wait = waits[step];
            if (result.RetryAfter.HasValue)
                wait = Math.Max(wait, (long)Math.Max(0, result.RetryAfter.Value.TotalMilliseconds));
            decision.Status = ZkStatus.Offline;
            decision.NextTryMs = nowMs + wait;
            decision.BackoffStep = Math.Min(step + 1, waits.Length - 1);
            return decision;
        }

        public static string ClaimMessage(ApiKind kind)
        {
            // Kinds without their own text, such as Offline, BadRequest and Ok, get the generic
            // no-answer message.
            switch (kind)
            {
                case ApiKind.CodeInvalid:
                    return UiText.CodeInvalid;
                case ApiKind.NotPaid:
                    return "Your RenviTec plan is not active. Renew it on portal.example, then make a new code.";
                case ApiKind.TooManyDevices:
                    return UiText.TooManyDevices;
                case ApiKind.TooManyTries:
                case ApiKind.TooMany:
                    return UiText.TooManyTries;
                default:
                    return "No answer from portal.example. Check the internet and click Connect again.";
            }
        }
    }
}
