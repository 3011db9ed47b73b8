/*
 * Two-way launch gate outcome: continue launching, or hold instead.
 */
using BravelyAccount.Onboarding;

namespace TerminalTags.Onboarding;

internal enum LaunchGateDecision
{
    Proceed,
    Hold,
}
