/*
 * Goal with no behaviour of its own that permits every goal change.
 */
using AI;
using Jobs;
using NPC;
using Welremex;
using Shared;

namespace NPC
{
	public class GoalDummy : GoalBase
	{
		public override bool AllowGoalChange<T>()
		{
			return true;
		}
	}
}
