/*
 * Holds the state of one companion operation: its id, operation, definition, option flag, budget,
 * and the times it was first sent, last sent and due for retry.
 */
using HarmonyLib;
using UnityEngine;


namespace Companions
{
    internal sealed class CompanionRequest
    {
        internal int Id;
        internal CompanionOp Op;

        internal CompanionDefinition Definition;

        internal bool Option;
        internal float Budget;
        internal float FirstSent;
        internal float LastSent;
        internal float RetryAt;
    }
}
