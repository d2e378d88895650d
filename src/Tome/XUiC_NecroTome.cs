/*
 * Drives the tome window. Opening it lists, as buttons, the chapters whose unlock test passes for
 * the player. There are ten per page in one centred column, or twenty per page in two columns once
 * more than ten are unlocked. A chapter button opens that chapter's first page. The shared
 * previous and next buttons page through the contents or the current chapter, depending on whether
 * _chapter is -1. Every view calls SetMedia, which loads or releases the page image, starts or
 * stops the muted video, and resizes the text label.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.Video;

namespace NecromancerTome
{
	/// <summary>The tome window: a table of contents with chapter buttons in one or two columns, and chapter pages with optional image or video.</summary>
	[Preserve]
	public class XUiC_NecroTome : XUiController
	{
		private const int MaxButtons = 20;
		/// <summary>
		/// Two-column pages put slots 0 to 9 in the left column and slots 10 to 19 in the right
		/// one, so MaxButtons is twice Rows.
		/// </summary>
		private const int Rows = 10;
		private const int ColCenterX = 370;
		private const int ColLeftX = 60;
		private const int ColRightX = 680;
		private const int RowTopY = -130;
		private const int RowStep = 60;

		private const int TextWidthFull = 1180;
		private const int TextWidthHalf = 590;
		private const int TextHeightFull = 640;
		/// <summary>
		/// The text top 245 fits under a top image 400 high. TextTopPos at -518 is the image's -104
		/// minus 400, minus a further 14.
		/// </summary>
		private const int TextHeightTop = 245;

		private static readonly Vector2i ImgSidePos = new Vector2i(680, -104);
		private static readonly Vector2i ImgSideSize = new Vector2i(560, 640);
		private static readonly Vector2i ImgTopPos = new Vector2i(60, -104);
		private static readonly Vector2i ImgTopSize = new Vector2i(1180, 400);
		private static readonly Vector2i TextPos = new Vector2i(60, -104);
		private static readonly Vector2i TextTopPos = new Vector2i(60, -518);

		private XUiV_Label _title;
		private XUiV_Label _text;
		private XUiV_Label _page;
		private XUiV_Texture _img;
		private XUiV_Video _vid;
		private XUiC_SimpleButton _toc;
		private XUiC_SimpleButton _prev;
		private XUiC_SimpleButton _next;
		private XUiC_SimpleButton _close;
		private readonly XUiC_SimpleButton[] _chapterButtons = new XUiC_SimpleButton[MaxButtons];
		/// <summary>
		/// Maps each button slot to a chapter index. It is refilled on every contents page and read
		/// by the button handlers when pressed.
		/// </summary>
		private readonly int[] _buttonChapter = new int[MaxButtons];
		private readonly List<int> _open = new List<int>();
		/// <summary>
		/// -1 means the contents are showing; Turn uses this to decide what to page.
		/// </summary>
		private int _chapter = -1;
		private int _pageIndex;
		private int _tocPage;
		/// <summary>
		/// Path of the currently loaded page image; null means there is no texture to release.
		/// </summary>
		private string _imgPath;

		public override void Init()
		{
			base.Init();
			_title = GetChildById("lblTitle")?.ViewComponent as XUiV_Label;
			_text = GetChildById("lblText")?.ViewComponent as XUiV_Label;
			_page = GetChildById("lblPage")?.ViewComponent as XUiV_Label;
			_img = GetChildById("imgPage")?.ViewComponent as XUiV_Texture;
			_vid = GetChildById("vidPage")?.ViewComponent as XUiV_Video;
			_toc = GetChildById("btnToc") as XUiC_SimpleButton;
			_prev = GetChildById("btnPrev") as XUiC_SimpleButton;
			_next = GetChildById("btnNext") as XUiC_SimpleButton;
			_close = GetChildById("btnClose") as XUiC_SimpleButton;
			if (_toc != null)
				_toc.OnPressed += (_sender, _mouseButton) => ShowToc(_tocPage);
			if (_prev != null)
				_prev.OnPressed += (_sender, _mouseButton) => Turn(-1);
			if (_next != null)
				_next.OnPressed += (_sender, _mouseButton) => Turn(1);
			if (_close != null)
				_close.OnPressed += (_sender, _mouseButton) => xui.playerUI.windowManager.Close("necroTome");
			for (int i = 0; i < MaxButtons; i++)
			{
				// A for-loop variable is shared across iterations, so each handler needs its own
				// copy of the slot index.
				int buttonIndex = i;
				// Buttons are looked up as btnCh1 to btnCh20; missing ones stay null and are
				// skipped everywhere.
				_chapterButtons[i] = GetChildById("btnCh" + (i + 1)) as XUiC_SimpleButton;
				if (_chapterButtons[i] != null)
					_chapterButtons[i].OnPressed += (_sender, _mouseButton) => ShowChapter(_buttonChapter[buttonIndex], 0);
			}
		}

		public override void OnOpen()
		{
			base.OnOpen();
			ShowToc(0);
		}

		public override void OnClose()
		{
			// Passing no media releases and destroys the loaded image texture and stops the video.
			SetMedia(null, null, false);
			base.OnClose();
		}

		/// <summary>Shows a page of the table of contents with the chapters unlocked for the player.</summary>
		private void ShowToc(int _p)
		{
			_chapter = -1;
			SetLabel(_title, Localization.Get("necroTomeToc"));
			SetLabel(_text, "");
			SetMedia(null, null, false);
			EntityPlayerLocal player = xui.playerUI.entityPlayer;
			_open.Clear();
			for (int c = 0; c < NecroTomeBook.Chapters.Count; c++)
			{
				NecroTomeBook.Chapter chapter = NecroTomeBook.Chapters[c];
				// A chapter without an unlock test is always listed.
				if (chapter.Unlocked == null || chapter.Unlocked(player))
					_open.Add(c);
			}
			bool twoColumns = _open.Count > Rows;
			int perPage = twoColumns ? MaxButtons : Rows;
			// Ceiling division: 23 unlocked chapters use two columns, giving (23 + 19) / 20 = 2
			// pages. With none unlocked the count stays at 1.
			int pageCount = Mathf.Max(1, (_open.Count + perPage - 1) / perPage);
			// Clamping lets Turn step past either end without leaving the valid page range.
			_tocPage = Mathf.Clamp(_p, 0, pageCount - 1);
			int slot = 0;
			for (int n = _tocPage * perPage; n < _open.Count && slot < perPage; n++, slot++)
			{
				int chapterIndex = _open[n];
				NecroTomeBook.Chapter chapter = NecroTomeBook.Chapters[chapterIndex];
				_buttonChapter[slot] = chapterIndex;
				if (_chapterButtons[slot] != null)
				{
					int x = !twoColumns ? ColCenterX : slot < Rows ? ColLeftX : ColRightX;
					_chapterButtons[slot].ViewComponent.Position = new Vector2i(x, RowTopY - RowStep * (slot % Rows));
					_chapterButtons[slot].Text = Localization.Get(chapter.TitleKey);
					_chapterButtons[slot].ViewComponent.IsVisible = true;
				}
			}
			// Slots past the last listed chapter are hidden, so buttons left over from a fuller
			// page do not show.
			for (; slot < MaxButtons; slot++)
			{
				if (_chapterButtons[slot] != null)
					_chapterButtons[slot].ViewComponent.IsVisible = false;
			}
			SetVisible(_toc, false);
			bool paged = pageCount > 1;
			SetLabel(_page, paged ? (_tocPage + 1) + " / " + pageCount : "");
			SetVisible(_prev, paged);
			SetVisible(_next, paged);
			if (_prev != null)
				_prev.Enabled = _tocPage > 0;
			if (_next != null)
				_next.Enabled = _tocPage < pageCount - 1;
		}

		/// <summary>Shows a page of a chapter.</summary>
		private void ShowChapter(int _c, int _p)
		{
			if (_c < 0 || _c >= NecroTomeBook.Chapters.Count)
				return;
			NecroTomeBook.Chapter chapter = NecroTomeBook.Chapters[_c];
			_chapter = _c;
			_pageIndex = Mathf.Clamp(_p, 0, chapter.PageKeys.Length - 1);
			// The chapter buttons share the page area with the text, so they are hidden while a
			// chapter is open.
			foreach (XUiC_SimpleButton button in _chapterButtons)
				SetVisible(button, false);
			SetLabel(_title, Localization.Get(chapter.TitleKey));
			SetLabel(_text, Localization.Get(chapter.PageKeys[_pageIndex]));
			SetLabel(_page, (_pageIndex + 1) + " / " + chapter.PageKeys.Length);
			SetMedia(chapter.Image, chapter.Video, chapter.ImageTop);
			SetVisible(_toc, true);
			SetVisible(_prev, true);
			SetVisible(_next, true);
			if (_prev != null)
				_prev.Enabled = _pageIndex > 0;
			if (_next != null)
				_next.Enabled = _pageIndex < chapter.PageKeys.Length - 1;
		}

		/// <summary>Drops the loaded page image and destroys its texture.</summary>
		private void ReleaseImage()
		{
			if (_img == null || _imgPath == null)
				return;
			// The texture is taken before Path is cleared so it can still be destroyed afterwards.
			Texture texture = _img.Texture;
			_img.Path = null;
			if (texture != null)
				Object.Destroy(texture);
			_imgPath = null;
		}

		/// <summary>Shows the image, or the video when there is no image, and lays out image and text beside or above each other.</summary>
		private void SetMedia(string _image, string _video, bool _top = false)
		{
			bool hasImage = !string.IsNullOrEmpty(_image);
			// An image takes priority: a chapter with both shows only the image.
			bool hasVideo = !hasImage && !string.IsNullOrEmpty(_video);
			if (_img != null)
			{
				// The same path keeps its already loaded texture; a different one releases the old
				// texture first.
				if (_imgPath != _image)
					ReleaseImage();
				if (hasImage && _imgPath == null)
				{
					_img.Path = _image;
					_imgPath = _image;
				}
				_img.IsVisible = hasImage;
			}
			if (_vid != null)
			{
				// Without a video the URI is cleared to an empty string, and the player is stopped
				// below.
				string uri = hasVideo ? _video : "";
				if (_vid.VideoUri != uri)
					_vid.VideoUri = uri;
				if (_vid.videoPlayer != null)
				{
					_vid.videoPlayer.audioOutputMode = VideoAudioOutputMode.None;
					if (!hasVideo)
						_vid.videoPlayer.Stop();
				}
				_vid.IsVisible = hasVideo;
			}
			if (_img != null)
			{
				_img.Position = _top ? ImgTopPos : ImgSidePos;
				_img.Size = _top ? ImgTopSize : ImgSideSize;
			}
			if (_text != null)
			{
				bool imageOnTop = _top && hasImage;
				_text.Position = imageOnTop ? TextTopPos : TextPos;
				// Text runs full width (1180) with the image on top or with no media at all. It is
				// half width (590), beside the side media at x 680, otherwise.
				_text.Size = new Vector2i(imageOnTop || !(hasImage || hasVideo) ? TextWidthFull : TextWidthHalf, imageOnTop ? TextHeightTop : TextHeightFull);
			}
		}

		private void Turn(int _d)
		{
			// While a chapter is open, turning moves through its pages; otherwise it moves through
			// the contents pages.
			if (_chapter >= 0)
			{
				ShowChapter(_chapter, _pageIndex + _d);
				return;
			}
			ShowToc(_tocPage + _d);
		}

		private static void SetLabel(XUiV_Label _l, string _s)
		{
			if (_l != null)
				_l.Text = _s;
		}

		private static void SetVisible(XUiController _c, bool _v)
		{
			if (_c?.ViewComponent != null)
				_c.ViewComponent.IsVisible = _v;
		}
	}
}
