/*
 * Registers the console command necrotome, which opens the tome window for the game's primary
 * player.
 */
using System.Collections.Generic;
using UnityEngine.Scripting;

namespace NecromancerTome
{
	/// <summary>Console command that opens the tome for the local player.</summary>
	[Preserve]
	public class ConsoleCmdNecroTome : ConsoleCmdAbstract
	{
		public override string[] getCommands()
		{
			return new string[] { "necrotome" };
		}

		public override string getDescription()
		{
			return "NecromancerTome: открыть книгу с оглавлением";
		}

		public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
		{
			// Before a world exists, World is null and player stays null, so the command does
			// nothing.
			EntityPlayerLocal player = GameManager.Instance.World?.GetPrimaryPlayer();
			if (player != null)
				NecroTomeBook.Open(player);
		}
	}
}
