using System;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
	/// <summary>Before the note's message box opens, pauses the game and plays a flashback video; the message box is shown once the video ends.</summary>
	[HarmonyPatch(typeof(XUiC_MessageBoxWindowGroup), "ShowOkCancel")]
	public static class Patch_XUiC_MessageBoxWindowGroup_ShowOkCancel_NoteFlashback
	{
		public const string NoteFlashbackVideoPath = "@modfolder(NecromancerTome):Video/DukeNoteFlashback.mp4";

		/// <summary>Set while the original message box is re-shown after the video, so the patch lets it through.</summary>
		public static bool bypass;

		public static bool Prefix(XUi _xuiInstance, string _title, string _text, string _icon, Action _onOk, Action _onCancel, bool _openMainMenuOnClose, bool _modal, bool _cancelOnOutsideClick)
		{
			if (bypass)
				return true;
			if (_xuiInstance == null || _title != Localization.Get("noteDuke01"))
				return true;
			Debug.Log("[NecromancerTome] NoteFlashbackPatch: Duke's note opened, pausing + playing flashback");
			GameManager.Instance.Pause(true);
			VideoData video = new VideoData { url = NoteFlashbackVideoPath };
			XUiC_VideoPlayer.PlayVideo(_xuiInstance, video, true, new XUiC_VideoPlayer.DelegateOnVideoFinished(skipped =>
			{
				Debug.Log("[NecromancerTome] NoteFlashbackPatch: flashback finished (skipped=" + skipped + "), unpausing and showing note text");
				GameManager.Instance.Pause(false);
				bypass = true;
				try
				{
					XUiC_MessageBoxWindowGroup.ShowOkCancel(_xuiInstance, _title, _text, _icon, _onOk, _onCancel, _openMainMenuOnClose, _modal, _cancelOnOutsideClick);
				}
				finally
				{
					bypass = false;
				}
			}));
			return false;
		}
	}
}
