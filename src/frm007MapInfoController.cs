/*
 * Shows map information for the SD card in the device: it reads the card's map version and VIN
 * status, reconciles them with the user record on the server, and uses the map-update XML to show
 * the card's CMU range, its yearly delivery list and the newest update the renewal limit allows.
 * Control runs sdCK → getDispInfo → getDispInfo2 → afterCmuSelectProc → showMapInfo, and these
 * share state through fields such as deviceState, currentMapVersion and the *Year strings. An
 * interrupted run is resumed from a temp CID folder; saveUpdateData writes updateInfo.csv there
 * and getUpdateData reads it back.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Xml;
using AppKit;
using Foundation;
using CoreGraphics;
using System.Text;
using System.Collections;
using System.Linq;
using System.Collections.Generic;

namespace mapUpdate
{
	[Register ("frm007MapInfoController")]
    public class frm007MapInfoController : NSViewController
    {
		#region Computed Properties
		/// <summary>
		/// Typed accessor over the base view; the cast assumes the loaded view is a frm007MapInfo.
		/// </summary>
		public frm007MapInfo View {
			get { return (frm007MapInfo)base.View; }
		}
		/// <summary>
		/// Set once in AwakeFromNib from the view frame; viewSize exposes it read-only.
		/// </summary>
		private CGSize _viewSize;
		public CGSize viewSize {
			get {
				return _viewSize;
			}
		}
		#endregion

		/// <summary>
		/// Workspace notification center, fetched on the first Show; sdCK removes and re-adds the
		/// mount/unmount observers on it around each probe.
		/// </summary>
		private NSNotificationCenter notification;

		/// <summary>
		/// 現行CMUバージョン(xml設定情報)
		/// </summary>
		public string currentCmuVersion;

		/// <summary>
		/// CMUバージョンリスト（表示用）
		/// </summary>
		public List<string> lstCmuVersion = new List<string>();

		/// <summary>
		/// 選択したCMUバージョン文字
		/// </summary>
		public string selectedCmuDisp = "";

		/// <summary>
		/// Result of the last SD check: Non when no target card (E002), Single when exactly one
		/// card passed (result "0"), Multiple for E003.
		/// </summary>
		private enum _deviceState
		{
			Non,
			Single,
			Multiple
		}

		#region Methods
		/// <summary>
		/// backupConf calls these no-argument getters to build the restore folder path from the
		/// values loaded out of updateInfo.csv.
		/// </summary>
		public String getUpdateMapVersion ()
		{
			return updateMapVersion;
		}

		public String getUpdateMapVersionYear()
		{
			return updateMapVersionYear;
		}

		public String getCurrentMapVersion()
		{
			return currentMapVersion;
		}
		#endregion

		/// <summary>
		/// SD状態フラグ
		/// </summary>
		private bool isSDChecked = false;

        /// <summary>
        /// 初回アクセスフラグ
        /// </summary>
		private bool firstView = true;

        /// <summary>
        /// 遷移元コントローラー
        /// </summary>
		private NSViewController ctlPrev = null;

        /// <summary>
        /// 初回呼び出しフラグ（復元の呼び出しのため）
        /// </summary>
        private bool isFirstCall = true;

        /// <summary>
        /// 最新の現行地図バージョン
        /// </summary>
		private string currentMapVersion = "";

        /// <summary>
        /// 更新地図のバージョン
        /// </summary>
		private string updateMapVersion = "";
		
        /// <summary>
        /// デバイスのデタッチ／アタッチの無効フラグ
        /// </summary>
		private bool IsDeviceCheckAvail = true;
        
        /// <summary>
        /// デバイス確認状態
        /// </summary>
		private _deviceState deviceState = _deviceState.Non;
        
		/// <summary>
		/// 初年度登録年月
		/// </summary>
		private string firstRegistYear = "";

		/// <summary>
		/// 更新期限年月
		/// </summary>
		private string updateLimitYear = "";

		/// <summary>
		/// 更新地図情報
		/// </summary>
		private string updateMapInfo = "";

        /// <summary>
        /// 現行地図バージョン年度
        /// </summary>
		private string currentMapVersionYear = "";

        /// <summary>
        /// 更新地図バージョン年度
        /// </summary>
		private string updateMapVersionYear = "";
		
		/// <summary>
		/// True while sdCK probes with its observers removed; RegisterChangeNotify ignores mount
		/// events while it is set, and btnUpdateClick clears it after the device error dialog.
		/// </summary>
		private bool isSDChk = false;

		/// <summary>
		/// 一時ファイル保存先
		/// </summary>
		private const string TEMP_KEY = "temp";

		/// <summary>
		/// Name of the extraction subfolder under the update-version temp folder; backupConf offers
		/// restore when it exists even though no current-map files were saved.
		/// </summary>
		private const string DIR_EXTRACT = "ext";

        #region Constructors
        public frm007MapInfoController (IntPtr handle) : base (handle)
		{
			Initialize ();

		}
		
		// Called when created from unmanaged code
		[Export("initWithCoder:")]
		public frm007MapInfoController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public frm007MapInfoController () : base ("frm007MapInfo", NSBundle.MainBundle)
		{
			Initialize ();
		}
		#endregion

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public frm007MapInfoController (NSViewController pCtlPrev) : this()
		{
			// Keeps the controller of the screen this one was opened from.
			ctlPrev = pCtlPrev;
		}

		void Initialize ()
		{	
		}

		#region Outlets
		[Outlet]
		private NSButton btnEnd { get; set; }

		[Outlet]
		private NSButton btnFileRef { get; set; }

		[Outlet]
		private NSButton btnLicense { get; set; }

		[Outlet]
		private NSButton btnManual { get; set; }

		[Outlet]
		private NSButton btnSDReload { get; set; }

		[Outlet]
		private NSButton btnUpdate { get; set; }

		[Outlet]
		private NSTextField lblCapMapVersion { get; set; }

		[Outlet]
		private NSTextField lblCapMapVersionAft { get; set; }

		[Outlet]
		private NSTextField lblCapUpdExists { get; set; }

		[Outlet]
		private NSTextField lblCmuVersion { get; set; }

		[Outlet]
		private NSTextField lblMapVersion { get; set; }

		[Outlet]
		private NSTextField lblMapVersionAft { get; set; }

		[Outlet]
		private NSTextField lblSDInsertMsg { get; set; }

		[Outlet]
		private NSTextField lblUpdExists { get; set; }

		[Outlet]
		private NSTextField lblUpdLimit { get; set; }

		[Outlet]
		private NSTextField lblUpdMapInfo { get; set; }

		[Outlet]
		private NSTextField txtTmpFilePath { get; set; }
		#endregion

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			// Captures the view's size as loaded from the nib.
			_viewSize = View.Frame.Size;

			//画面名
			common.writeLog (common.ErrorLevel.Level3, "画面007(地図情報表示画面)作成");
			
			//バージョン
			NSApplication.SharedApplication.Windows[AppDelegate.windowsCount].Title = "地図更新ツール(v" + common.CURRENT_VERSION + ") 007";
		}

        /// <summary>
        /// 画面ロード
        /// </summary>
		public override void ViewDidLoad()
		{
			common.writeLog(common.ErrorLevel.Level3, "ViewDidLoad");

			// Only resets the UI here; the SD check waits for ViewDidAppear because sdCK returns
			// at once while firstView is true.
			init ();
		}

        /// <summary>
        /// 描画処理
        /// </summary>
		public override void ViewDidAppear()
		{
			common.writeLog(common.ErrorLevel.Level3, "ViewDidAppear");
			//使用許諾、操作手順リンクの設定
            
			NSMutableDictionary param = new NSMutableDictionary();
			NSMutableDictionary param2 = new NSMutableDictionary();
			// Both link buttons get blue attributed titles that keep each button's own font; this
			// runs on every appearance, not only the first.
			NSColor color = NSColor.Blue;
			NSFont font = btnManual.Font;
            NSFont fontLicense = btnLicense.Font;

			param.SetValueForKey(color, new NSString("NSColor"));
            param.SetValueForKey(font, new NSString("NSFont"));

			param2.SetValueForKey(color, new NSString("NSColor"));
            param2.SetValueForKey(fontLicense, new NSString("NSFont"));

			NSAttributedString attrButtonTitle = new NSAttributedString(btnManual.Title, param);
			NSAttributedString attrButtonTitle2 = new NSAttributedString(btnLicense.Title, param2);

			btnManual.AttributedTitle = attrButtonTitle;
			btnLicense.AttributedTitle = attrButtonTitle2;

			// firstView is cleared before Show so that sdCK actually runs. Each screen change away
			// sets it back to true, which makes sdCK return early while another screen is shown
			// and makes Show run again when this view reappears.
			if (firstView)
			{
				firstView = false;
				Show();
			}
		}

		/// <summary>
		/// 画面表示開始
		/// </summary>
		private void Show()
		{
			common.writeLog(common.ErrorLevel.Level3, "Showメソッド 開始");
			// Resetting to Non means that whenever a single card is then found, the state
			// comparison in sdCK sees a change and getDispInfo runs.
			deviceState = _deviceState.Non;

			if (notification == null)
			{
				// Fetched lazily; later Show calls reuse the same center.
				notification = NSWorkspace.SharedWorkspace.NotificationCenter;
			}

			sdCK();

			common.writeLog(common.ErrorLevel.Level3, "Showメソッド 終了");
		}

		public override void ViewDidDisappear ()
		{	
			base.ViewDidDisappear();
		}
		
		#region メソッド
		/// <summary>
		/// 初期化
		/// </summary>
		private void init ()
		{
			// Hides the map labels and fills the temp-path field from settings; getUpdateData,
			// saveUpdateData, confResumption and the free-space checks all read this field later.
			setItemVisible(false);
			deviceState = _deviceState.Non;

			selectedCmuDisp = "";

			txtTmpFilePath.StringValue = getTempDir ();
		}
        
		/// <summary>
		/// SD状態検出
		/// </summary>
		private void sdCK()
		{
			common.writeLog(common.ErrorLevel.Level3, "SDカードチェック開始:" + firstView.ToString());
			// Returns while firstView is true, so mount notifications that arrive while another
			// screen is shown do nothing.
			if (firstView) return;

			// IsDeviceCheckAvail is false while the resume or restore dialogs run. The card is
			// then not probed again, and only the display is refreshed.
			if (!IsDeviceCheckAvail)
			{
				getDispInfo();
				return;
			}

            //SD認識率向上　データ取得前スリープ5秒追加
			System.Threading.Thread.Sleep(5000);

			// prev holds the state from before this check. The display is refreshed only if the
			// state or the drive changes. The five-second sleep above delays every check,
			// including the one made by the reload button.
			_deviceState prev = deviceState;

            //暫定対応　DIFF地図の差分更新時の対応
			SdCardDrives oldSdDrive = common.SdDrive;

			//検知停止
			notification.RemoveObserver(this, NSWorkspace.DidMountNotification, null);
			// Observers are removed and isSDChk is set while the card is probed, so volume events
			// caused by the probe cannot re-enter sdCK. Both observers are added again below on
			// every path.
			notification.RemoveObserver(this, NSWorkspace.DidUnmountNotification, null);
			common.writeLog(common.ErrorLevel.Level3, "検知停止");
			isSDChk = true;

			string sdCardCheck = "0";	//SDカードチェック
			bool isSDChkErr = false;


			//内臓HDDのみは以下の処理をしない
			if (common.SdDrive == null)
			{
				isSDChkErr = false;
			}
			else 
			{
				// Counts how many previously recorded drive names are still mounted. If there is
				// at least one and all are present, the card counts as unchanged: sdInsertCK is
				// skipped and sdCardCheck stays "0". Example: names {A} with A mounted gives cnt 1
				// = Count, so the probe is skipped. A null SdDrive always probes.
				List<string> names = NSWorkspace.SharedWorkspace.MountedRemovableMedia.ToList();
				int cnt = 0;
				foreach (string v in common.SdDrive.driveNames)
				{
					if (names.Contains(v))
					{
						cnt++;
					}
				}
				if (cnt != 0 && common.SdDrive.driveNames.Count == cnt)
				{
					isSDChkErr = true;
				}
			}


			if (!isSDChkErr)
			{
				// The codes handled below are "0", "E002" and "E003". Any other code leaves
				// deviceState unchanged but still hides the insert prompt.
				sdCardCheck = common.sdInsertCK ("007", false);
			}

			// Detection resumes after the probe whatever its result.
			notification.AddObserver(this, new ObjCRuntime.Selector("RegisterChangeNotify:"), NSWorkspace.DidMountNotification, null);
			notification.AddObserver(this, new ObjCRuntime.Selector("RegisterChangeNotify:"), NSWorkspace.DidUnmountNotification, null);
			common.writeLog(common.ErrorLevel.Level3, "検知再開");
			isSDChk = false;


			// E002: no target card, so the info labels are hidden and the state is Non.
			if (sdCardCheck == "E002")
			{
				//初期化
				setItemVisible(false);
				deviceState = _deviceState.Non;
			}
			else 
			{
				if (sdCardCheck == "0")
				{
					//存在
					deviceState = _deviceState.Single;
					// changeDriveName fills [volume name, device name]. Only with exactly two
					// entries are firstDriver and driveNames replaced; otherwise the old names
					// stay and the failure is logged.
					List<string> driveNameList = new List<string>();
					//0：フォルダ選択ウィンドウに表示されるボリューム名
					//1：デバイス名
					Api.changeDriveName(common.SdDrive.deviceName, ref driveNameList);
					if (driveNameList.Count == 2)
					{
						common.writeLog(common.ErrorLevel.Level1, "ファイルシステムのマウントボリューム名取得：" + common.SdDrive.deviceName + ", " + driveNameList[0]);
						common.SdDrive.firstDriver = driveNameList[0];
						common.SdDrive.driveNames = driveNameList;
					}
					else 
					{
						common.writeLog(common.ErrorLevel.Level1, "ファイルシステムが破損しており、マウントボリューム名取得不可：" + common.SdDrive.deviceName);
					}				
				}
				else if (sdCardCheck == "E003")
				{
					//複数存在時、書き込み禁止解除、認識不可、SD認識不可時はE003
					setItemVisible(false);
					deviceState = _deviceState.Multiple;
				}
				// For every code except E002 the insert prompt and reload button are hidden.
				lblSDInsertMsg.Hidden = true;
				btnSDReload.Hidden = true;
			}

			//画面遷移終了後の処理
			if (prev != deviceState || !common.chkSdDrive(oldSdDrive))
			{
				//全セット時のみ画面情報表示
				if (deviceState == _deviceState.Single)
				{
					// Runs only for a single card, and only when the state changed or chkSdDrive
					// reports a different drive than before. Re-checking the same card leaves the
					// screen as it is.
					getDispInfo ();
				}
			}

			common.writeLog(common.ErrorLevel.Level3, "SDカードチェック終了");
		}

		/// <summary>
		/// デバイス状態変更報告
		/// </summary>
		/// <param name="notify"></param>
		[Export("RegisterChangeNotify:")]
		private void RegisterChangeNotify(NSNotification notify)
		{
			common.writeLog(common.ErrorLevel.Level3, "RegisterChangeNotify Start:" + notify.Name);

			if (notify.Name.Equals(NSWorkspace.DidMountNotification.ToString()))
			{
				//SD検知メソッドを呼ぶ
				if (!isSDChk && !isSDChecked)
				{
					// Mount and unmount are handled the same way. isSDChecked blocks nested calls
					// while a notification-driven sdCK runs, and isSDChk blocks calls during a
					// probe.
					isSDChecked = true;
					sdCK();
					isSDChecked = false;
				}
			}
			else if (notify.Name.Equals(NSWorkspace.DidUnmountNotification.ToString()))
			{
				//SD検知メソッドを呼ぶ
				if (!isSDChk && !isSDChecked)
				{
					isSDChecked = true;
					sdCK();
					isSDChecked = false;
				}
			}
		}

		#endregion

		/// <summary>
		/// サーバ接続、地図バージョン更新、地図情報表示
		/// </summary>
		private void getDispInfo()
		{
			common.writeLog(common.ErrorLevel.Level3, "getDispInfoメソッド 開始");

			try
			{
				//地図バージョン取得
				//SD内から
				bool sd_existsVin = false;
				// If the SD read fails, getSDInfo has already shown E999 and nothing is displayed.
				// sd_existsVin goes to the server registration below.
				if (!getSDInfo(ref currentMapVersion, ref sd_existsVin))
				{
					return;
				}

				Api._userInfo userInfo = new Api._userInfo();

				//サーバから
				string retUserInfo = getUserInfo(ref userInfo);

				// Beyond this point currentMapVersion is the card's version, or empty when
				// ALLDATA.KWI is missing.
				common.writeLog(common.ErrorLevel.Level3, "currentMapVersion :" + currentMapVersion);
				common.writeLog(common.ErrorLevel.Level3, "userInfo.mapVersion :" + userInfo.mapVersion);

				// Any server result other than success or RESPONSE_NO_DATA stops here, after
				// getUserInfo has shown the server error.
				if (retUserInfo != "0" && retUserInfo != messages.RESPONSE_NO_DATA)
				{
					return ;

				}
				else if (string.IsNullOrEmpty(currentMapVersion))
				{
					//地図データ無し
					if (string.IsNullOrEmpty(userInfo.mapVersion)) 
					{
						// When neither the card nor the server has a version, a fixed default
						// version string is used.
						currentMapVersion = "MMM4M0JP0200301";
					}
					else 
					{
						currentMapVersion = userInfo.mapVersion;
					}
				}
				else 
				{
					//地図データ有
					if(!string.IsNullOrEmpty(userInfo.mapVersion))
					{
						// The versions are compared as strings and the smaller one is kept, so
						// when the card's version sorts after the server's, the server value
						// replaces it.
						int comp = currentMapVersion.CompareTo(userInfo.mapVersion);

						//SDの方が新しい場合はサーバの値を使う
						if (comp > 0) 
						{
							currentMapVersion = userInfo.mapVersion;
						}
					}
				}

				// Reached only with RESPONSE_NO_DATA: the card is registered with the chosen
				// version, and registUserInfo fills userInfo, which supplies the limit and
				// first-registration year used below.
				if (retUserInfo != "0")
				{
					//サーバに登録なし
					//ユーザ情報取得失敗した場合のみ
					if (!registUserInfo(sd_existsVin, currentMapVersion, ref userInfo))
					{
						return ;
					}
				}
				updateLimitYear = userInfo.updateLimit;
				firstRegistYear = userInfo.firstRegistYear;

				// When saved progress is at the Update stage, confProgState has already run the
				// restore dialog and the screen change, so the normal display is skipped.
				if (confProgState() != common._progState.Update)
				{
					getDispInfo2();
				}
			}
			finally
			{
				common.writeLog(common.ErrorLevel.Level3, "getDispInfoメソッド 終了");
			}
		}

		/// <summary>
		/// 地図バージョンに応じた情報取得、表示
		/// </summary>
		private void getDispInfo2()
		{
		    //地図更新情報XMLファイルの取得とチェック
			if (!common.getMapInfo ("007"))
			{
				// Without the map-update XML at common.FILE_PATH_MAP_INFO none of the later
				// lookups can run.
				return;
			}

			// The result goes into common.IsCorruptedCurrentMap, which isLatestMapVersion reads to
			// allow re-updating the same year. A corrupt map only produces a warning, and the
			// display continues.
			if(chkMapData(currentMapVersion))
			{
				common.IsCorruptedCurrentMap = false;
			}
			else 
			{
				//地図データ破損時は警告を表示
				common.IsCorruptedCurrentMap = true;
				dlg1ButtonsController dlgCorrupted = new dlg1ButtonsController(messages.getMsg("I007"), "017");
				NSApplication.SharedApplication.RunModalForWindow(dlgCorrupted.Window);
				dlgCorrupted.Close();
				dlgCorrupted.Dispose();
			}

			#region cmuバージョンリスト、現行cmuバージョン取得
			currentCmuVersion = "";
			currentMapVersionYear = "";

			// Fills currentCmuVersion and currentMapVersionYear. Both stay empty when no CMU lists
			// the current version, and then getUpdateMapVersion finds nothing.
			lstCmuVersion = getCmuVersionList(currentMapVersion, ref currentCmuVersion, ref currentMapVersionYear);
			#endregion
			selectedCmuDisp = currentCmuVersion;
			common.writeLog(common.ErrorLevel.Level3, "対象CMU:" + selectedCmuDisp);

			// null means the XML could not be read and E999 was already shown.
			if (lstCmuVersion == null)
			{
				return;
			}

			#region 取得、表示
			afterCmuSelectProc();
			#endregion
		}

		/// <summary>
		/// 地図選択後の処理
		/// </summary>
		private void afterCmuSelectProc()
		{
			// An empty result means getUpdMapInfo failed and already showed E999.
			updateMapInfo = getUpdMapInfo(selectedCmuDisp);
			if (updateMapInfo == "")
			{
				return ;
			}
			// Also fills updateMapVersionYear. An empty version means no year in range or an
			// update that is not allowed.
			updateMapVersion = getUpdateMapVersion(selectedCmuDisp, currentMapVersionYear, updateLimitYear, ref updateMapVersionYear);

			// Temp folders of other versions for this card are removed before the display. A
			// failure stops before showMapInfo.
			if(!deleteOtherMapVersionData(updateMapVersion, common.SdDrive.strCid))
			{
				return ;
			}
#region マップ情報表示
			showMapInfo();
#endregion
		}

        /// <summary>
        /// TEMPフォルダ（一時保存先）の取得
        /// </summary>
        /// <returns></returns>
		private string getTempDir()
		{
			Settings settings = new Settings();
			string tempFolder = settings.TempFolder;

			common.writeLog(common.ErrorLevel.Level3, "tempFolder=" + tempFolder);
            //進捗データありなしに関わらず、フォルダの存在チェックをしないため、空白チェック
			if (tempFolder == "")
			{
				// An empty setting falls back to the MyDocuments special folder with "/Documents"
				// appended. The folder is not checked for existence.
				return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/Documents";
			}
			else 
			{
				return tempFolder;
			}

		}

		/// <summary>
		/// ユーザー情報取得
		/// </summary>
		/// <param name="pUserInfo"></param>
		/// <returns></returns>
		private String getUserInfo(ref Api._userInfo pUserInfo)
		{
			// Returns the API code unchanged. The dialog is shown only for real errors, so
			// getDispInfo can still branch on RESPONSE_NO_DATA.
			string ret = Api.GetUserInfo(common.SdDrive.strCid, ref pUserInfo);

			if (ret != "0" && ret != messages.RESPONSE_NO_DATA)
			{
				common.serverErrorProc(ret, "007", false);
			}
			return ret;
		}

		/// <summary>
		/// Registers the card's CID, the VIN code from getSDVinInfo (0, 1 or 2) and the map
		/// version; the API fills pUserInfo. Any result other than "0" shows the server error and
		/// returns false.
		/// </summary>
		private bool registUserInfo(bool pExistsVin, string pMapVersion, ref Api._userInfo pUserInfo)
		{
			string res = "";
			int vin = 0;
			getSDVinInfo(ref vin);

			
			res = Api.RegistUserInfo(common.SdDrive.strCid, vin, pMapVersion, ref pUserInfo);
			
			
			if (res != "0")
			{
				common.serverErrorProc(res, "007", false);
				return false;
			}
			return true;
		}

		/// <summary>
		/// 進捗ファイルの状態取得、再開確認表示
		/// </summary>
		/// <returns></returns>
		private common._progState confProgState()
		{
			// getProgState reports the saved progress state as text and enum, plus the temp folder
			// the run used.
			string strProgState = "";
			string tempDir = "";
			common._progState progState = common.getProgState(ref strProgState, ref tempDir);
			
			// Only the first call looks at saved progress. If the CID folder is missing the result
			// is NoData; otherwise the folder is saved as TempFolder, Backup/Download asks to
			// resume, and Update goes to restore. Later calls only send Update to restore and
			// report NoData for everything else.
			if (isFirstCall)
			{
				//初回の呼び出しフラグ
				isFirstCall = false;

				if (strProgState.Length > 0) 
				{
					string tempCidDir = getTempCidDir(tempDir);

					if(!Directory.Exists(tempCidDir)) 
					{
						//実際に存在しない場合
						progState = common._progState.NoData;
					}
					else 
					{
						//進捗ファイルの内容を保存
						//設定ファイル保存
						Settings settings = new Settings();
						// Stores the interrupted run's folder as the TempFolder setting.
						settings.TempFolder = tempDir;
						settings.Save();

						// The returned state is not Update in this branch, so getDispInfo goes on
						// to show the map info after the resume dialog.
						if (progState == common._progState.Backup || progState == common._progState.Download)
						{
							resumeConfirm(tempDir);

						}
						else if (progState == common._progState.Update)
						{
							backupConf();
						}
					}
				}
				return progState;
			}
			else if (progState == common._progState.Update)
			{
				//復元可能な画面に遷移
				backupConf();
				return common._progState.Update;
			}
			else
			{
				return common._progState.NoData;
			}
		}

        /// <summary>
        /// 地図情報からCMUバージョンリスト、現行CMUバージョンの取得
        /// </summary>
        /// <param name="pMapVersion"></param>
        /// <param name="pCurrentVer"></param>
        /// <param name="pCurrentYear"></param>
        /// <returns></returns>
		private List<string> getCmuVersionList(string pMapVersion, ref string pCurrentVer, ref string pCurrentYear)
		{
			List<string> cmu = new List<string>();

			common.writeLog(common.ErrorLevel.Level3, "CMUバージョンリスト･現行CMUバージョン取得");

			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(common.FILE_PATH_MAP_INFO);

				// Each CMU element's range attribute is added in document order; a CMU without
				// range throws and ends in E999.
				XmlNodeList cmuNodes = xmlDoc.DocumentElement.SelectNodes("CMU");
				for (int i = 0 ; i < cmuNodes.Count ; i ++)
				{
					cmu.Add(cmuNodes[i].Attributes["range"].Value);
					common.writeLog(common.ErrorLevel.Level3, "追加cmuVer:" + cmu[cmu.Count - 1]);

                    // 年度を跨いで使われるcmuに対応するため、ノードの対応バージョンから年度を判別する
                    XmlNodeList mapNodes = cmuNodes[i].SelectNodes("YEAR/MAP/MAP_VERSION");

					// Searches this CMU's MAP_VERSION entries. A match sets the current CMU and
					// takes the year from the enclosing YEAR (MAP_VERSION → MAP → YEAR). break
					// leaves only this inner loop, so a later CMU listing the same version
					// overwrites the result.
					for (int j = 0 ; j < mapNodes.Count ; j++)
					{
						if (mapNodes[j].InnerText == pMapVersion)
						{
							//使用中地図のmap_version一致箇所あり
							pCurrentVer = cmu[cmu.Count - 1];
							pCurrentYear = mapNodes[j].ParentNode.ParentNode.Attributes["yyyy"].Value;
							common.writeLog(common.ErrorLevel.Level3, "現行cmuVer:" + pCurrentVer);
							common.writeLog(common.ErrorLevel.Level3, "現行地図年度:" + pCurrentYear);
							break;
						}
					}
				}

				return cmu;


			}
			catch (Exception ex)
			{
				// Any failure, such as a missing XML file, shows E999 with the screen id and SD
				// state and returns null.
				common.writeLog(common.ErrorLevel.Level1, ex.Message);
				common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
				common.Trace = ex.StackTrace;
				string sdstate = common.strSDState[(int)common.SDState];
				string strArg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", sdstate);
				dlg1ButtonsController dlg = new dlg1ButtonsController(strArg, "017");
				NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
				dlg.Close();
				dlg.Dispose();
				return null;
			}
			finally
			{
				common.writeLog(common.ErrorLevel.Level3, "CMUバージョンリスト･現行CMUバージョン取得 END");
			}
		}

		/// <summary>
		/// 選択CMUに紐づく更新地図情報を取得
		/// </summary>
		private string getUpdMapInfo(string pSelectedCmuVersion)
		{
			common.writeLog (common.ErrorLevel.Level3, "更新地図情報取得");
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(common.FILE_PATH_MAP_INFO);

				// firstRegistYear comes from the server user info set in getDispInfo.
				string firstYear = firstRegistYear;
				string[] latestDate = new string[4]; //2014を配列で格納
				string[] latestDeliveryDate = new string[4];	//2014を配列で格納

				for (int i = 0; i < latestDate.Length; i++)
				{
					// latestDate holds four consecutive years that start at the first registration
					// year. For 2014 the formula gives 2014−4+0+1+3 = 2014, then 2015, 2016 and
					// 2017. A non-numeric year throws and ends in E999 with an empty result.
					latestDate[i] = (int.Parse(firstYear) - (latestDate.Length - i) + 1 + 3).ToString();
					latestDeliveryDate[i] = "";
				}

				//更新地図情報取得、表示の為：選択CMUバージョンでxpath検索して存在する年度を取得
				XmlNodeList yearNodes = xmlDoc.DocumentElement.SelectNodes("CMU[@range='" + pSelectedCmuVersion + "']/YEAR");

				//各年度の最新年度があれば取得
				common.writeLog (common.ErrorLevel.Level3, "各年度の最新配信年月取得");
				// For each YEAR of the selected CMU that matches one of the four years, the newest
				// MAP's delivery date is recorded. A failure for one year leaves a single space
				// rather than aborting the whole list.
				for (int i = 0 ; i < yearNodes.Count; i ++)
				{
					for (int j = 0 ; j < latestDate.Length; j ++)
					{
						if (yearNodes[i].Attributes["yyyy"].Value == latestDate[j]) 
						{
							try
							{
								latestDeliveryDate[j] = getLatestMapNode(yearNodes[i]).SelectSingleNode("MAP_DELIVERY_DATE").InnerText;
							}
							catch (Exception ex) 
							{
								common.writeLog (common.ErrorLevel.Level1, ex.Message);
								common.writeLog (common.ErrorLevel.Level1, ex.StackTrace);
								latestDeliveryDate[j] = " ";
							}
						}
					}
				}

                common.writeLog (common.ErrorLevel.Level3, "各年度の最新配信年月取得 END");


				//表示用地図情報文字列作成
				string updMapInfo = "";
				// Years without data get the not-delivered text, and the first year always shows
				// the usage-start text. Entries are separated by blank lines.
				for (int i = 0; i < latestDate.Length; i++)
				{

					if (latestDeliveryDate[i] == ""){
						latestDeliveryDate[i] = "未配信";
					}

					if (i == 0) 
					{
						latestDeliveryDate[i] = "使用開始";
					}



					if (i > 0)
					{
						updMapInfo = updMapInfo + "\r\n\r\n" ;
					}
					// Full-width spaces pad the gap between the year label and the date text.
					updMapInfo = updMapInfo + latestDate[i] + "年度版\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000  " + latestDeliveryDate[i];
				}

				//更新地図バージョン取得、反映
				return updMapInfo;
			}
			catch (Exception ex)
			{
				common.writeLog (common.ErrorLevel.Level1, ex.Message);
				common.writeLog (common.ErrorLevel.Level1, ex.StackTrace);
				common.Trace = ex.StackTrace;
				string sdstate = common.strSDState[(int)common.SDState];
				string strArg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", sdstate);
				dlg1ButtonsController dlg = new dlg1ButtonsController(strArg, "017");
				NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
				dlg.Close();
				dlg.Dispose();
				return "";
			}
			finally 
			{
				common.writeLog (common.ErrorLevel.Level3, "更新地図情報取得 END");
			}
		}

		/// <summary>
		/// 地図更新可否判定
		/// みなし年度>=更新期限年度なら可
		/// </summary>
		private bool isUpdateAvailLimit()
		{
			bool ret = false;
			common.writeLog (common.ErrorLevel.Level3, "みなし年度と更新期限チェック START");

            // Without a single target device this returns true and leaves the update button alone;
            // btnUpdateClick rejects other device states before it calls here.
            if (!(deviceState == _deviceState.Single))
            {
                //デバイスがターゲット以外

                //スタートボタンが押下可能（地図情報取得前）で、ターゲットデバイスがなくても
                //常時表示更新ボタン（グレーアウト）を上書きしないで下さい。
                return true;
            }
            #region ターゲットデバイスあり
            try
            {
                // みなし年度（帰還候補年度=0）の取得
                XmlDocument xmlDoc = new XmlDocument();

                xmlDoc.Load(common.FILE_PATH_MAP_INFO);
                // CONSIDER_YEAR from the XML is the reference year; an update is allowed when
                // updateLimitYear is at least that year, e.g. limit 2020 against 2019 → true. A
                // non-numeric limit gives false without a dialog, while a missing or non-numeric
                // CONSIDER_YEAR leads to E999 and false.
                string strConsiderYear = xmlDoc.DocumentElement.SelectSingleNode("CONSIDER_YEAR").InnerText;
                int considerYear = int.Parse(strConsiderYear);
                int intUpdateLimit = 0;

                if (int.TryParse(updateLimitYear, out intUpdateLimit))
                {
                    //更新期限年度以上の場合true
                    if (intUpdateLimit >= considerYear)
                    {
                        ret = true;
                    }
                }
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;
                string sdstate = common.strSDState[(int)common.SDState];
                string strArg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", sdstate);
                dlg1ButtonsController dlg = new dlg1ButtonsController(strArg, "017");
                NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
                dlg.Close();
                dlg.Dispose();
                return false;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "みなし年度と更新期限チェック END[" + ret.ToString() + "]");
            }
            return ret;
            #endregion
		}

		/// <summary>
		/// 更新対象地図データバージョン・年度取得
		/// </summary>
		/// <param name="pSelectedCmuVersion"></param>
		/// <param name="pCurrentYear"></param>
		/// <param name="pUpdateLimit"></param>
		/// <param name="pUpdateYear"></param>
		/// <returns></returns>
		private string getUpdateMapVersion(string pSelectedCmuVersion, string pCurrentYear, string pUpdateLimit, ref string pUpdateYear)
		{
			common.writeLog (common.ErrorLevel.Level3, "更新対象地図データ特定");
			string updateMapVersion = "";
			pUpdateYear = string.Empty;
			// Returns empty without reading the XML when the current map's year is unknown.
			if (currentMapVersionYear == string.Empty)return string.Empty;

			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(common.FILE_PATH_MAP_INFO);

				// isUpdateAvailLimit can itself show E999 before returning false.
				if (!isUpdateAvailLimit())
				{
					//更新不可なら何もしない。
					return string.Empty;
				}

					//選択cmu年度ループ
					XmlNodeList yearNodes = xmlDoc.DocumentElement.SelectNodes ("CMU[@range='" + pSelectedCmuVersion + "']/YEAR");
					XmlNode node;
					string yyyy;
					//使用開始(現行年度)から更新期限年度までの最新バージョンを取得。更新期限年度を超える地図データはみない。
					int intCurrentYear = int.Parse (currentMapVersionYear);
					// Among YEARs from the current year through pUpdateLimit inclusive, the
					// highest year wins, and its newest MAP gives the version. Example: current
					// 2015, limit 2017, years 2014–2018 → 2017. A non-numeric limit throws and
					// ends in E999.
					for (int i = 0; i < yearNodes.Count; i++)
					{
						yyyy = yearNodes[i].Attributes["yyyy"].Value;
						if (int.Parse(yyyy) < intCurrentYear)
						{
							continue ;
						}
						else if (int.Parse(yyyy) > int.Parse(pUpdateLimit)) 
						{
							continue ;
						}
						else
						{
							// The empty check lets the first in-range year be taken; after that
							// only a later year replaces it.
							if (pUpdateYear == string.Empty || int.Parse(pUpdateYear) < int.Parse(yyyy))
							{
								node = getLatestMapNode(yearNodes[i]);
								updateMapVersion = node.SelectSingleNode("MAP_VERSION").InnerText;
								pUpdateYear = yyyy;
							}
						}
					}
					return updateMapVersion;
				
			}
			catch (Exception ex)
			{
				common.writeLog(common.ErrorLevel.Level1, ex.Message);
				common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
				common.Trace = ex.StackTrace;
				string sdstate = common.strSDState[(int)common.SDState];
				string strArg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", sdstate);
				dlg1ButtonsController dlg = new dlg1ButtonsController(strArg, "017");
				NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
				dlg.Close();
				dlg.Dispose();
				return "";
			}
			finally 
			{
				common.writeLog (common.ErrorLevel.Level3, "更新対象地図データ特定 END");
			}
		}

		/// <summary>
		/// 中断した別の地図を削除する
		/// </summary>
		/// <returns>成功可否</returns>
		private bool deleteOtherMapVersionData(string pUpdateVersion, string pCid)
		{
			common.writeLog (common.ErrorLevel.Level3, "別地図バージョンデータ削除");

			try
			{
				//一時フォルダ
				common.writeLog(common.ErrorLevel.Level3, "一時ファイル保存先取得");
				string strProgState = "";
				string strTempDir = "";

				common.getProgState (ref strProgState, ref strTempDir);

				// No saved progress folder means there is nothing to clean up, and this counts as
				// success.
				if (strTempDir == "")
				{
					common.writeLog(common.ErrorLevel.Level3, "中断データなし");
					return true;
				}

				//CIDフォルダが存在しない場合は処理を抜ける
				strTempDir = getTempCidDir(strTempDir);

				if (!Directory.Exists(strTempDir))
				{
					return true;
				}

				// 地図バージョンフォルダごとにループ

				string[] versionDirs = Directory.GetDirectories(strTempDir);
				// Every version folder under the card's CID folder except pUpdateVersion's is
				// deleted, and the card's progress state is removed after each deletion. A removal
				// error becomes an exception and shows E999.
				for (int i = 0 ; i < versionDirs.Length ; i++)
				{
					// 地図更新最新版地図データフォルダ名と一致していない場合、対象フォルダを削除
					if (versionDirs[i] != strTempDir + "/" + pUpdateVersion)
					{
						common.writeLog (common.ErrorLevel.Level3, "フォルダ削除:" + versionDirs[i]);
						//３００Ｍぐらいある
						NSError error;
						NSFileManager.DefaultManager.Remove(versionDirs[i], out error);
						if (error != null)
						{
							string eMessage = error.LocalizedDescription;
							if (error.LocalizedFailureReason != null) eMessage = error.LocalizedFailureReason;
							throw new Exception(eMessage);
						}

						//該当フォルダ削除後はステータス情報削除
						progFile.deleteState (pCid);
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				common.Trace = ex.StackTrace;
				common.writeLog(common.ErrorLevel.Level1, ex.Message);
				common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
				string sdstate = common.strSDState[(int)common.SDState];
				string strArg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", sdstate);
				dlg1ButtonsController dlg = new dlg1ButtonsController(strArg, "017");
				NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
				dlg.Close();
				dlg.Dispose();
				return false;
			}
			finally {
				common.writeLog (common.ErrorLevel.Level3, "別地図バージョンデータ削除 END");
			}
		}

        /// <summary>
        /// 最新地図情報を表示
        /// </summary>
		private void showMapInfo()
		{
			// The labels are made visible before filling, so they stay visible even if filling
			// fails.
			setItemVisible(true);

			try
			{
				lblCmuVersion.StringValue = selectedCmuDisp;
				// An empty year stays blank instead of getting the year suffix.
				if(updateLimitYear == string.Empty) lblUpdLimit.StringValue = string.Empty;
				else lblUpdLimit.StringValue = updateLimitYear + "年度" ;
				lblUpdMapInfo.StringValue = updateMapInfo;
				//display年度版
				if (currentMapVersionYear == string.Empty)lblMapVersion.StringValue = string.Empty; 
				else lblMapVersion.StringValue = currentMapVersionYear + "年度版" ;

				// An update counts only when a version exists and its year is later than the
				// current year. With a version present, non-numeric years throw and end in E999.
				if (!string.IsNullOrEmpty(updateMapVersion) && int.Parse(updateMapVersionYear) > int.Parse(currentMapVersionYear))
				{
					//更新あり
					lblUpdExists.StringValue = "有り";
					lblMapVersionAft.StringValue = updateMapVersionYear + "年度版";
				}
				else
				{
					//更新なし
					lblUpdExists.StringValue = "なし";
					lblMapVersionAft.StringValue = "-";
				}
			}
			catch (Exception ex) 
			{
				common.Trace = ex.StackTrace;
				common.writeLog (common.ErrorLevel.Level1, ex.Message);
				common.writeLog (common.ErrorLevel.Level1, ex.StackTrace);
				string sdstate = common.strSDState[(int)common.SDState];
				string strArg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", sdstate);
				dlg1ButtonsController dlg = new dlg1ButtonsController(strArg, "017");
				NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
				dlg.Close();
				dlg.Dispose();
			}
		}

		/// <summary>
		/// 再開確認
		/// </summary>
		private void resumeConfirm( string pSaveDir)
		{
			common.writeLog (common.ErrorLevel.Level3, "更新再開確認画面表示");

			// Device checks are suspended while the modal dialog runs, so sdCK does not probe
			// again. The flag is restored on every path.
			IsDeviceCheckAvail = false;
			dlgResumptionConfController dlg = new dlgResumptionConfController();
			nint ret = NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
			dlg.Close();
			dlg.Dispose();

			//再開しない場合
			if (ret == dlgResumptionConfController.NO)
			{

				// Declining deletes the whole CID folder of the interrupted run; accepting keeps
				// it for screen 010.
				try
				{
					//存在ありなしチェックはprogstateで判定しているので必要ない

					string tempCidDir = getTempCidDir(pSaveDir);

					//削除
					if (Directory.Exists(tempCidDir)) 
					{
						NSError error;
						NSFileManager.DefaultManager.Remove(tempCidDir, out error);
						if (error != null)
						{
							string eMessage = error.LocalizedDescription;
							if (error.LocalizedFailureReason != null) eMessage = error.LocalizedFailureReason;
							throw new Exception(eMessage);
						}
					}

				}
				catch (Exception ex)
				{
					common.writeLog(common.ErrorLevel.Level1, ex.Message);
					common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
					common.Trace = ex.StackTrace;
					string sdstate = common.strSDState[(int)common.SDState];
					string strArg = messages.getMsg("E999").Replace ("%1", "007").Replace("%2", sdstate);
					dlg1ButtonsController dlg2 = new dlg1ButtonsController(strArg, "017");
					NSApplication.SharedApplication.RunModalForWindow(dlg2.Window);
					dlg2.Close();
					dlg2.Dispose();
				}
				finally
				{
					IsDeviceCheckAvail = true;
				}
			}

			IsDeviceCheckAvail = true;
		}

		/// <summary>
		/// 復元確認
		/// </summary>
		/// <returns></returns>
		private void backupConf()
		{
			common.writeLog (common.ErrorLevel.Level3, "復元確認");

			// Loads the six saved values from updateInfo.csv; without the file there is nothing to
			// restore.
			if (!getUpdateData())
			{
				return ;
			}

			//表示する
			showMapInfo();

			//復元ボタン表示条件
			IsDeviceCheckAvail = false;
			dlg2ButtonsController dlgConf;

			string strProgState = "";
			string strTempDir = "";
			// Paths are built as <temp>/<app name>/<MD5 of CID>/<update version>/<current
			// version>, with the extraction folder under the update version.
			common._progState progState = common.getProgState(ref strProgState, ref strTempDir);
			string strTempCidDir = getTempCidDir(strTempDir);

			string updateMapVersionDir = Path.Combine(strTempCidDir, getUpdateMapVersion());
			string mapVersionDir       = Path.Combine(updateMapVersionDir , getCurrentMapVersion());
			
			string strExtractDir = updateMapVersionDir + "/" + DIR_EXTRACT;

			bool isExist = Directory.Exists(mapVersionDir);
			int cnt = 0;
			if (isExist)
			{
				cnt = Directory.GetFiles(mapVersionDir).Length;
			}


			// If the current-version folder holds files, the I003 dialog is shown with flag true.
			// Otherwise an existing extraction folder gives I003_2 with flag false. With neither,
			// nothing is offered and device checks resume.
			if (cnt > 0)
			{
				dlgConf = new dlg2ButtonsController(messages.getMsg("I003"),"再実行","復元","013", true) ;
			}
			else if (Directory.Exists(strExtractDir)) 
			{
				dlgConf = new dlg2ButtonsController(messages.getMsg("I003_2"), "再実行", "復元", "013", false);
			}
			else 
			{
				IsDeviceCheckAvail = true;
				return ;
			}
			common.writeLog(common.ErrorLevel.Level3, "復元確認ダイアログ表示");
			nint ret = NSApplication.SharedApplication.RunModalForWindow(dlgConf.Window);
			dlgConf.Close();
			dlgConf.Dispose();

			//"再実行"選択
			if (ret == dlg2ButtonsController.YES)
			{
				// YES ("再実行") opens screen 010 in restore mode; any other result opens restoration
				// screen 014.
				common.writeLog(common.ErrorLevel.Level3, "再実行選択");
				//画面制御
				 frm010MapUpdateController ctlRestoration = new frm010MapUpdateController(this, true);
				//画面010に遷移
				common.writeLog(common.ErrorLevel.Level3, "次画面へ遷移");
				// To switch screens, the window is sized and fixed to the next view and firstView
				// is set so Show runs again on return. Then the content view is replaced.
				View.Window.SetContentSize(ctlRestoration.View.Frame.Size);
				View.Window.ContentMaxSize = ctlRestoration.View.Frame.Size;
				View.Window.ContentMinSize = ctlRestoration.View.Frame.Size;
				firstView = true;
				this.View.Window.ContentView = ctlRestoration.View;
				
			}
			else
			{
				//"復元"選択
				//画面制御
				common.writeLog(common.ErrorLevel.Level3, "復元選択");
				frm014MapRestorationController ctlRestoration = new frm014MapRestorationController(this);
				//画面014に遷移
				common.writeLog(common.ErrorLevel.Level3, "次画面へ遷移");
				View.Window.SetContentSize(ctlRestoration.View.Frame.Size);
				View.Window.ContentMaxSize = ctlRestoration.View.Frame.Size;
				View.Window.ContentMinSize = ctlRestoration.View.Frame.Size;
				firstView = true;
				this.View.Window.ContentView = ctlRestoration.View;
				
			}
			IsDeviceCheckAvail = true;
		}

		/// <summary>
		/// TEMPフォルダから再開に必要な情報を取得、保存
		/// </summary>
		private bool getUpdateData()
		{
			// The fields are cleared first, so a missing or unreadable file leaves them empty.
			selectedCmuDisp = "";
			currentMapVersion = "";
			updateMapVersion = "";
			updateMapVersionYear = "";
			updateMapInfo = "";
			currentMapVersionYear = "";

			try
			{
				// Reads from the folder in txtTmpFilePath, not from the progress folder that
				// getProgState reports.
				string tempFile = getTempCidDir(txtTmpFilePath.StringValue) + "/updateInfo.csv";
				if (File.Exists(tempFile))
				{
					using (StreamReader sr = new StreamReader(getTempCidDir(txtTmpFilePath.StringValue) + "/updateInfo.csv", Encoding.UTF8))
					{
						string strTemp = sr.ReadToEnd();
						// The text is split on commas into six fields, in the order saveUpdateData
						// writes them. Fewer fields throw and end in E999, so the two methods must
						// keep the same order.
						string[] strTemps = strTemp.Split(',');
						selectedCmuDisp = strTemps[0];
						currentMapVersion = strTemps[1];
						updateMapVersion = strTemps[2];
						updateMapVersionYear = strTemps[3];
						currentMapVersionYear = strTemps[4];
						updateMapInfo = strTemps[5];
						sr.Close();
					}
					return true;
				}
				else
				{
					//ファイル無い場合、Falseを返す
					return false;
				}

			}
			catch (Exception ex)
			{
				common.Trace = ex.StackTrace;
				common.writeLog(common.ErrorLevel.Level1, ex.Message);
				common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
				string sdstate = common.strSDState[(int)common.SDState];
				string strArg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", sdstate);
				dlg1ButtonsController dlg2 = new dlg1ButtonsController(strArg, "017");
				NSApplication.SharedApplication.RunModalForWindow(dlg2.Window);
				dlg2.Close();
				dlg2.Dispose();
				return false;
			}
		}

        /// <summary>
        /// 異なる地図管理情報ファイルの再開確認
        /// </summary>
		private void confResumption()
		{
			common.writeLog(common.ErrorLevel.Level3, "再開確認");

			// Only runs with a single target device.
			if (!(deviceState == _deviceState.Single))
			{
				return;
			}

			string saveState = "";
			string saveDir = "";
			common.getProgState(ref saveState, ref saveDir);

			string tempCidDir = getTempCidDir(saveDir);

			//進捗ファイルが残っていて、対象ファイルがDELETEされた場合
			if(saveDir != string.Empty) 
			{
				// If the progress file points to a folder that no longer exists, the card's saved
				// state is deleted and treated as absent.
				if(!Directory.Exists(tempCidDir)) 
				{
					saveDir = "";
					saveState = "";
					progFile.deleteState(common.SdDrive.strCid);
				}
			}

			common.writeLog(common.ErrorLevel.Level3, "進捗ファイルの一時フォルダ:" + saveDir);
			// A saved progress folder that differs from the chosen temp path is abandoned, and its
			// CID folder and state are deleted. Failures are only logged, so the update continues.
			if (saveDir != "" && saveDir != txtTmpFilePath.StringValue)
			{
				//削除処理
				common.writeLog(common.ErrorLevel.Level3, "進捗データ有り、一時保存フォルダが画面と異なる");
				string delDir = tempCidDir + "/";

				try
				{
					if (Directory.Exists(delDir))
					{
						NSError error;
						NSFileManager.DefaultManager.Remove(delDir, out error);
						if (error != null)
						{
							string eMessage = error.LocalizedDescription;
							if (error.LocalizedFailureReason != null) eMessage = error.LocalizedFailureReason;
							throw new Exception(eMessage);
						}
					}
					progFile.deleteState(common.SdDrive.strCid);
					
				}
				catch (Exception ex)
				{
					common.writeLog(common.ErrorLevel.Level1, ex.Message);
					common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
				}
			}

			common.writeLog(common.ErrorLevel.Level3, "再開確認 END");
		}

		/// <summary>
		/// 最新地図との地図データ比較
		/// </summary>
		/// <returns></returns>
		private bool isLatestMapVersion()
		{
			// Returns true to stop the update and false to let it proceed.
			if (!(deviceState == _deviceState.Single))
			{
				return false;
			}
			else if (updateMapVersionYear == null || updateMapVersionYear == string.Empty)
			{
				// No update year means there is nothing newer, so the update stops without a
				// message.
				return true;
			}
			else if (currentMapVersionYear == updateMapVersionYear)
			{

				// Same year: a corrupted current map proceeds without asking. Otherwise W001 asks,
				// and YES ("再更新") proceeds to update again.
				if (common.IsCorruptedCurrentMap)
				{
					return false;
				}

				//データが存在するかは画面返送時にチェック
				dlg2ButtonsController dlg = new dlg2ButtonsController(messages.getMsg("W001"), "再更新", "中断", "020");
				nint ret = NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
				dlg.Close();
				dlg.Dispose();
				if (ret == dlg2ButtonsController.YES)
				{
					return false;
				}
				return true;
			}
			else if (int.Parse(currentMapVersionYear) < int.Parse(updateMapVersionYear))
			{
				//更新年度 < 地図年度 なら遷移
				return false;
			}
			else
			{
				//更新年度 > 地図年度
				string sdstate = common.strSDState[(int)common.SDState];
				// A current year later than the update year shows E999 and stops the update.
				string strArg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", sdstate);
				dlg1ButtonsController dlg = new dlg1ButtonsController(strArg, "017");
				NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
				dlg.Close();
				dlg.Dispose();
				//ここに来たら不正
				//エラーダイアログを出し終了
				return true;
			}
		}

		/// <summary>
		/// 更新開始通知
		/// </summary>
		/// <returns></returns>
		private bool updateStartNotify()
		{
			string strSelectedCmuID;
			// Converts the displayed CMU range to its ID; any result other than "0" shows E999.
			string ret = common.getCmuVersionName(selectedCmuDisp, out strSelectedCmuID);
			if (ret != "0")
			{
				string sdstate = common.strSDState[(int)common.SDState];
				string strArg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", sdstate);
				dlg1ButtonsController dlg = new dlg1ButtonsController(strArg, "017");
				NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
				dlg.Close();
				dlg.Dispose();
				return false;
			}
			//更新開始
			ret = Api.StartDataUpdate(common.SdDrive.strCid, currentMapVersion, strSelectedCmuID);
			// The server is told the card's CID, the current version and the CMU ID; its errors go
			// through serverErrorProc.
			if (ret != "0")
			{

				common.serverErrorProc(ret, "007", false);
				return false;
			}
			return true;
		}

		/// <summary>
		/// 一時フォルダ（CIDフォルダ）に、再開に必要なデータを作成する。
		/// ファイル名は「updateInfo.csv」とする。
		/// その中のデータは「選択したCMU番号,現行地図データ,更新地図データ,更新地図年度,現行地図年度,更新地図情報」とする。
		/// </summary>
		/// <returns></returns>
		private bool saveUpdateData()
		{
			common.writeLog(common.ErrorLevel.Level3, "更新に必要データの保存");
			try
			{
				// Creates the CID folder if needed, then overwrites updateInfo.csv with one
				// comma-joined line such as "A,B,C,2017,2015,info". Values must contain no commas
				// for getUpdateData to read them back.
				string tempCidDir = getTempCidDir(txtTmpFilePath.StringValue);
				if (!Directory.Exists(tempCidDir))
				{
					common.writeLog(common.ErrorLevel.Level3, "一時フォルダ(CIDフォルダ)作成:" + tempCidDir);
					Directory.CreateDirectory(tempCidDir);
				}

				using (StreamWriter sw = new StreamWriter(getTempCidDir(txtTmpFilePath.StringValue) + "/updateInfo.csv", false, Encoding.UTF8))
				{
					sw.Write(selectedCmuDisp + "," 
							+ currentMapVersion + "," 
							+ updateMapVersion + "," 
							+ updateMapVersionYear + "," 
							+ currentMapVersionYear + "," 
							+ updateMapInfo );
				
					sw.Flush();
					sw.Close();
				}
				return true;
			}
			catch (Exception ex)
			{
				common.Trace = ex.StackTrace;
				common.writeLog(common.ErrorLevel.Level1, ex.Message);
				common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
				string sdstate = common.strSDState[(int)common.SDState];
				string strArg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", sdstate);
				dlg1ButtonsController dlg = new dlg1ButtonsController(strArg, "017");
				NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
				dlg.Close();
				dlg.Dispose();
				return false;
			}
		}

		/// <summary>
		/// SD-vin情報取得
		/// </summary>
		private bool getSDVinInfo(ref int pVin)
		{
			common.writeLog(common.ErrorLevel.Level3, "SD-vin情報取得");
			// VIN code: 1 when getSDInfo finds a non-initial LCINFO, 2 when LCINFO.KWI is missing,
			// 0 when it exists but holds the initial value. The return value only reports whether
			// getSDInfo succeeded.
			bool returnValue = false;
			//★libNavCXが似たものがないため、
			//「地図バージョン」「vin存在有無」を除いている。
			//地図バージョン取得でエラー発生時、画面遷移においてエラーメッセージを表示。
			string mapVersion = string.Empty;
			// getSDInfo also reads the map version again, which is discarded here.
			bool result = getSDInfo(ref mapVersion, ref returnValue);

			if (returnValue) 
			{
				pVin = 1;
			}
			else 
			{
				common.writeLog(common.ErrorLevel.Level3, "Vin確認");

				string strLcinfo = common.SdDrive.firstDriver + "/LCINFO.KWI";
				if(!File.Exists(strLcinfo))
				{
					pVin = 2;
					common.writeLog(common.ErrorLevel.Level3, "Vin無し(LCINFO.KWIファイル無し)");
				}
				else 
				{
					pVin = 0;
				}
			}
			common.writeLog(common.ErrorLevel.Level3, "pVin[" + pVin.ToString() + "] result[" + result.ToString() + "]");
			common.writeLog(common.ErrorLevel.Level3, "SD-vin情報取得");

			return result;
		}

		/// <summary>
		/// SD情報取得
		/// </summary>
		/// <param name="pMapVersion"></param>
		/// <param name="pExistsVin"></param>
		/// <returns></returns>
		private bool getSDInfo(ref string pMapVersion, ref bool pExistsVin)
		{
			common.writeLog(common.ErrorLevel.Level3, "SD情報取得");

			try
			{
				#region SD-地図バージョン取得
				common.writeLog(common.ErrorLevel.Level3, "地図バージョン取得");
				byte[] buffer;
				string strAlldata = common.SdDrive.firstDriver + "/ALLDATA.KWI";

				if(File.Exists(strAlldata))
				{
					common.writeLog(common.ErrorLevel.Level3, "AllData.KWIファイル有り" + strAlldata);
					// Only the first 1024 bytes are read, and the version is the ASCII text from
					// offset 424 up to the first NUL. If there is no NUL, Substring throws and the
					// method returns false with E999. A short file leaves zero bytes in the
					// buffer, so a NUL is found.
					byte[] buffer2 = new byte[1024];
					using (FileStream stream = new FileStream(strAlldata,
					        FileMode.Open, FileAccess.Read))
					{
						stream.Read(buffer2, 0, buffer2.Length);
						stream.Close();
					}
					
					pMapVersion = Encoding.ASCII.GetString(buffer2);
					pMapVersion = pMapVersion.Substring(424);
					pMapVersion = pMapVersion.Substring(0, pMapVersion.IndexOf('\0'));
				}
                #endregion
                else
				{
					common.writeLog(common.ErrorLevel.Level3, "AllData.KWIファイルなし" + strAlldata);
					// Without ALLDATA.KWI the version is empty, and getDispInfo then uses the
					// server's version or the default.
					pMapVersion = "";
				}
				#region Vin取得
				common.writeLog(common.ErrorLevel.Level3, "Vin確認");

				string strLCINFO = common.SdDrive.firstDriver + "/LCINFO.KWI";
				if (!File.Exists(strLCINFO))
				{
					pExistsVin = false;
					common.writeLog(common.ErrorLevel.Level3, "Vin無し(LCINFO.KWIファイル無し)");
				}
				else
				{
					common.writeLog(common.ErrorLevel.Level3, "LCINFO.KWIからcode取得");
					//バイナリモードで調べる

					using (FileStream fs = new FileStream(strLCINFO, FileMode.Open, FileAccess.Read))
					{
						// The whole LCINFO.KWI is read and passed to the native check. A result of
						// 0 means the initial value, so there is no VIN.
						buffer = new byte[fs.Length];
						fs.Read(buffer, 0, (int)fs.Length);
						fs.Close();
					}

					if (libNavCX.fs_nav_SDCpyGrdInitChk(buffer) == 0)
					{
						// 判別対象文字列が含まれる：更新なしと判別
						common.writeLog(common.ErrorLevel.Level3, "Vin無し(初期値)");
						pExistsVin = false;
					}
					else
					{
						// 判別対象文字列が含まれない：更新ありと判別
						common.writeLog(common.ErrorLevel.Level3, "Vin有り(初期値でない)");
						pExistsVin = true;
					}
				}

				#endregion

				return true;

			}
			catch (Exception ex)
			{
				common.writeLog(common.ErrorLevel.Level1, ex.Message);
				common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
				common.Trace = ex.StackTrace;
				string sdstate = common.strSDState[(int)common.SDState];
				string strArg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", sdstate);
				dlg1ButtonsController dlg = new dlg1ButtonsController(strArg, "017");
				NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
				dlg.Close();
				dlg.Dispose();
				return false;
			}
			finally 
			{
				common.writeLog (common.ErrorLevel.Level3, "SD情報取得 END");
			}
		}

		/// <summary>
		/// 指定YEARノードから最新の地図ノードを返す
		/// </summary>
		/// <param name="pYearNode"></param>
		/// <returns></returns>
		public XmlNode getLatestMapNode(XmlNode pYearNode)
		{
			common.writeLog(common.ErrorLevel.Level3, "年度内最新MAPノード取得");

			try
			{
				// A single MAP is returned directly. Otherwise the MAP with the greatest
				// MAP_VERSION string wins, and ties keep the earlier one. With no MAP elements, or
				// a null year node, an exception is logged and rethrown.
				XmlNodeList mapNodes = pYearNode.SelectNodes ("MAP");
				if (mapNodes.Count == 1)
					return mapNodes [0];

				int rtnIndex = 0;
				string temp;

				//0番目をテンポラリーに突っ込んで、それを比較根拠上限とする。
				temp = mapNodes [0].SelectSingleNode ("MAP_VERSION").InnerText;
				for (int i = 1; i < mapNodes.Count; i++) {
					string nextMapVer = mapNodes [i].SelectSingleNode ("MAP_VERSION").InnerText;
					if (nextMapVer.CompareTo (temp) > 0) {
						temp = nextMapVer;
						rtnIndex = i;
					}
				}
				return mapNodes [rtnIndex];
			}
			catch (Exception ex)
			{
				common.writeLog(common.ErrorLevel.Level1, ex.Message);
				common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
				throw;
			}
			finally
			{
				common.writeLog(common.ErrorLevel.Level3, "年度内最新MAPノード取得 END");
			}
		}

		public string getTempCidDir(string pTempDir)
		{
			// The app name is the bundle file name without its extension (.../Tool.app → Tool).
			// The result is <pTempDir>/Tool/<MD5 of CID>, while the log line shows the CID itself.
			// common.SdDrive must be set.
			string path = NSBundle.MainBundle.BundlePath;
			string pathName = path.Substring(path.LastIndexOf("/") + 1);
			pathName = pathName.Substring(0, pathName.LastIndexOf("."));
			common.writeLog(common.ErrorLevel.Level3, "tempCidDir:" + pTempDir + "/" + pathName + "/" + common.SdDrive.strCid)	;

			return pTempDir + "/" + pathName + "/" + common.MD5(common.SdDrive.strCid);
		}

		/// <summary>
		/// 空き容量チェック
		/// </summary>
		/// <returns></returns>
		private bool ckFreeSpace(string pTempDir, ref float pDownloadFileSize)
		{

			common.writeLog (common.ErrorLevel.Level3, "空き容量チェック");
			// Without a single target device no space check is made.
			if (!(deviceState == _deviceState.Single))
			{
				return true;
			}

			//地図データサイズ
			long latestMapSize;
			long compressMapSize;
			// getMapSize uses selectedCmuDisp and updateMapVersionYear, so the display path must
			// have set them first.
			if (!getMapSize(out latestMapSize, out compressMapSize))return false;

			// The GB values are rounded up to one decimal and only logged; the comparison below
			// uses raw bytes.
			pDownloadFileSize = (float)ToRoundUp(latestMapSize / Math.Pow(2, 30), 1);
			common.writeLog(common.ErrorLevel.Level3, "ダウンロード地図サイズ:" + pDownloadFileSize + "(GB)");

			//バックアップ地図データサイズ
			DirectoryInfo dif = new DirectoryInfo(common.SdDrive.firstDriver);
			// Counts only files directly in the card root, since GetDirectorySize does not enter
			// subfolders.
			long size_backup = GetDirectorySize(dif);
			float backupFileSize = (float)ToRoundUp(size_backup / Math.Pow(2, 30), 1);
			common.writeLog(common.ErrorLevel.Level3, "バックアップ地図サイズ:" + backupFileSize + "(GB)");
			
			//掛け率取得
			Settings settings = new Settings();
			float rate = settings.MultipleRate;
			common.writeLog(common.ErrorLevel.Level3, "掛け率:" + rate);
			
			//最新ファイルと圧縮ファイルと現ファイルのサイズの倍率(最低１．１から指定)で保存ファイルのの合算容量が必要。
			string strTempDir = getTempCidDir(pTempDir);
			// Required bytes = (new map + compressed parts + current card data) × rate. Example: 2
			// GiB + 20 parts (2097152000) + 1 GiB = 5318377472; × 1.1 ≈ 5850215219, shown as 5.5
			// GB.
			long size = (long)(((double)latestMapSize + compressMapSize + size_backup) * rate);

			// Data already in this version's temp folder, plus its current-version subfolder, is
			// subtracted because it need not be written again.
			if(Directory.Exists(strTempDir + "/" + updateMapVersion)) 
			{
				common.writeLog (common.ErrorLevel.Level3, "一時フォルダ有り)");

				DirectoryInfo dirTemp = new DirectoryInfo(strTempDir + "/" + updateMapVersion);
				long tempSize = GetDirectorySize(dirTemp);
				
				if (Directory.Exists(strTempDir + "/" + updateMapVersion + "/" + currentMapVersion))
				{
					DirectoryInfo dirUseMap = new DirectoryInfo(strTempDir + "/" + updateMapVersion + "/" + currentMapVersion);
					tempSize += GetDirectorySize(dirUseMap);
				}
				
				float tempFileSize = (float)ToRoundUp(tempSize / Math.Pow(2, 30), 1);
				common.writeLog(common.ErrorLevel.Level3, "一時ファイルサイズ:" + tempFileSize + "(GB)");

				size = size - tempSize;
			}
			else 
			{
				common.writeLog(common.ErrorLevel.Level3, "一時フォルダ無し(新地図データ)");
			}

			float needSize = (float)ToRoundUp(size / Math.Pow(2, 30), 1);
			common.writeLog(common.ErrorLevel.Level3, "必要空き容量:" + needSize + "(GB)");

			NSError error;
			// If the attributes cannot be read, free space counts as 0 and the check fails.
			NSFileSystemAttributes attributes = NSFileManager.DefaultManager.GetFileSystemAttributes(pTempDir, out error);

			// バイト情報から空きサイズを返す (取得できないフォルダは空き容量0)
			long freeSpace = attributes == null ? 0 : (long)attributes.FreeSize;
			float freeFileSize = (float)ToRoundUp(freeSpace / Math.Pow(2, 30), 1);
			common.writeLog(common.ErrorLevel.Level3, "一時ファイル空き容量:" + freeFileSize + "(GB)");


			// A shortfall shows E004 with the needed size in GB, rounded up to one decimal.
			if (freeSpace < size)
			{
				string szNeed = ToRoundUp(size / Math.Pow(2, 30), 1).ToString();
				string strArg = messages.getMsg("E004").Replace("%1", szNeed);
				dlg1ButtonsController dlg = new dlg1ButtonsController(strArg, "017");
				NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
				dlg.Close();
				dlg.Dispose();
				return false;
			}
			return true;
		}

		/// <summary>
		/// 地図更新情報XMLから地図のサイズ情報を取得する。
		/// 必ずこのメソッドを呼ぶ直前に更新地図データフォルダ名を取得
		///     GetUpdateMapVersion() を呼び出すこと
		/// </summary>
		/// <param name="pLatestMapSize">更新地図のサイズ</param>
		/// <param name="pCompressMapSize">ダウンロード地図のサイズ</param>
		/// <returns></returns>
		private bool getMapSize(out long pLatestMapSize, out long pCompressMapSize)
		{
			common.writeLog(common.ErrorLevel.Level3, "新地図サイズ･ダウンロード地図サイズ取得");

			// The outputs are zeroed first, so the failure path returns zeros.
			pLatestMapSize = 0;
			pCompressMapSize = 0;

			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(common.FILE_PATH_MAP_INFO);

				// Selects the chosen CMU's YEAR for updateMapVersionYear. If it is absent,
				// getLatestMapNode gets null and throws, which ends in E999.
				string year = "CMU[@range='" + selectedCmuDisp + "']/YEAR[@yyyy='" + updateMapVersionYear + "']";
				XmlNode yearNode = xmlDoc.DocumentElement.SelectSingleNode(year);
				XmlNode mapNode = getLatestMapNode(yearNode);

				// MAP_SIZE text such as "3.5G" is turned into bytes by convertByte.
				pLatestMapSize = convertByte(mapNode.SelectSingleNode("MAP_SIZE").InnerText);
				common.writeLog(common.ErrorLevel.Level3, "新地図サイズ:" + pLatestMapSize);


				int fileSplitCount = int.Parse(mapNode.SelectSingleNode("MAP_FILE_SPLIT_COUNT").InnerText);

				common.writeLog(common.ErrorLevel.Level3, "地図分割数:" + fileSplitCount);


				//分割したファイルはすべて100MBのため
				//簡易計算とする。

				common.writeLog(common.ErrorLevel.Level3, "分割ファイルサイズ:" + 104857600);
				// Compressed size = split count × 100 MiB (104857600), e.g. 25 parts → 2621440000
				// bytes. btnUpdateClick divides by the same constant to get the count back.
				pCompressMapSize = fileSplitCount * 104857600L;
				 
				common.writeLog(common.ErrorLevel.Level3, "圧縮地図サイズ:" + pCompressMapSize);

				return true;
			}
			catch (Exception ex)
			{
				common.Trace = ex.StackTrace;
				common.writeLog(common.ErrorLevel.Level1, ex.Message);
				common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
				string sdstate = common.strSDState[(int)common.SDState];
				string strArg = messages.getMsg("E999").Replace("%1", "007").Replace("%2", sdstate);
				dlg1ButtonsController dlg = new dlg1ButtonsController(strArg, "017");
				NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
				dlg.Close();
				dlg.Dispose();
				return false;
			}
			finally 
			{
				common.writeLog (common.ErrorLevel.Level3, "新地図サイズ･ダウンロード地図サイズ取得 END");
			}
		}

		/// <summary>
		/// 地図情報を表示
		/// </summary>
		private void setItemVisible(bool pIsSDInserted)
		{

			// true shows the map information and hides the insert prompt and reload button; false
			// does the reverse.
			btnSDReload.Hidden = pIsSDInserted;
			lblSDInsertMsg.Hidden = pIsSDInserted;
			lblCmuVersion.Hidden = !pIsSDInserted;
			lblUpdLimit.Hidden = !pIsSDInserted;
			lblUpdMapInfo.Hidden = !pIsSDInserted;
			lblCapMapVersion.Hidden = !pIsSDInserted;
			lblMapVersion.Hidden = !pIsSDInserted;
			lblCapUpdExists.Hidden = !pIsSDInserted;
			lblUpdExists.Hidden = !pIsSDInserted;
			lblCapMapVersionAft.Hidden = !pIsSDInserted;
			lblMapVersionAft.Hidden = !pIsSDInserted;
			// The update button is enabled in both cases, and btnUpdateClick checks the device
			// state itself.
			btnUpdate.Enabled = true;
		}

		#region Actions

		/// <summary>
		/// 終了ボタン押下
		/// </summary>
		[Action("btnEndClick:")]
		private void btnEndClick(NSObject sender)
		{
			// Sets the exit flag, deletes the downloaded map-update XML (a failure is only logged)
			// and terminates the application.
			common.flagAppExit = true;
			try
			{
				if (File.Exists(common.FILE_PATH_MAP_INFO))
				{
					File.Delete(common.FILE_PATH_MAP_INFO);
				}
			}
			catch (Exception ex)
			{
				common.writeLog(common.ErrorLevel.Level3, "終了処理：地図更新情報XML削除失敗");
				common.writeLog(common.ErrorLevel.Level1, ex.Message);
				common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
			}
			common.writeLog(common.ErrorLevel.Level3, "終了ボタンクリック");
			NSApplication.SharedApplication.Terminate(this);
		}

		/// <summary>
		/// 一時保存先の参照ボタン押下
		/// </summary>
		[Action("btnFileRefClick:")]
		private void btnFileRefClick(NSObject sender)
		{
			// The panel opens at the current temp path and lets the user pick only folders.
			NSUrl url = new NSUrl(txtTmpFilePath.StringValue, true);
			NSOpenPanel panel = new NSOpenPanel();
			panel.DirectoryUrl = url;
			panel.CanChooseDirectories = true;
			panel.CanChooseFiles = false;
			nint result = panel.RunModal();
			if (result == (int)NSModalResponse.OK)
			{
				float downloadFileSize = 0F;
				// The new folder is accepted when the SD state is PreInsert or there is enough
				// free space there. Otherwise the old path stays, after ckFreeSpace has shown its
				// dialog.
				if (common.SDState == common.eSdState.PreInsert || ckFreeSpace(panel.Filename, ref downloadFileSize))
				{
					txtTmpFilePath.StringValue = panel.Filename;
				}
			}
			url.Dispose();
			panel.Dispose();
		}

		/// <summary>
		/// 使用許諾リンク押下
		/// </summary>
		[Action("btnLicenseClick:")]
		private void btnLicenseClick(NSObject sender)
		{
			// Both link buttons open a fixed web page through NSWorkspace.
			common.writeLog(common.ErrorLevel.Level3, "使用許諾クリック");
			NSWorkspace workspace = new NSWorkspace();
			workspace.OpenUrl(new NSUrl("https://map-update.example/download.html"));
			workspace.Dispose();
		}

		/// <summary>
		/// 操作手順リンク押下
		/// </summary>
		[Action("btnManualClick:")]
		private void btnManualClick(NSObject sender)
		{
			common.writeLog(common.ErrorLevel.Level3, "操作手順クリック");
			NSWorkspace workspace = new NSWorkspace();
			workspace.OpenUrl(new NSUrl("https://map-update.example/flow2.html"));
			workspace.Dispose();
		}

		/// <summary>
		/// 地図SD再認識ボタン押下
		/// </summary>
		[Action("btnSDReloadClick:")]
		private void btnSDReloadClick(NSObject sender)
		{
			// Runs the same check as mount notifications, including the five-second wait.
			common.writeLog(common.ErrorLevel.Level3, "地図SD再認識ボタン押下");
			sdCK();
		}

		/// <summary>
		/// 更新実行ボタン押下
		/// </summary>
		[Action("btnUpdateClick:")]
		private void btnUpdateClick(NSObject sender)
		{
			common.writeLog(common.ErrorLevel.Level3, "更新実行ボタンクリック");

			// Without exactly one target card, E002 (none) or E003 (several or unreadable) is
			// shown and nothing else happens.
			if (!(deviceState == _deviceState.Single))
			{
				//ターゲットデバイスなし、または複数
				string msgId = "E002";
				if (deviceState == _deviceState.Non)
				{
					msgId = "E002";
				}
				else
				{
					msgId = "E003";
				}
				dlg1ButtonsController dlgErr = new dlg1ButtonsController(messages.getMsg(msgId), "017");
				NSApplication.SharedApplication.RunModalForWindow(dlgErr.Window);
				isSDChk = false;
				dlgErr.Close();
				dlgErr.Dispose();
				return;
			}

			// The checks run in this order and any failure stops the update: stale progress
			// cleanup, XML check, renewal limit (W005), same or older version, free space, map
			// size, then the user's confirmation.
			confResumption();

			if (!common.ckMapInfoXml("007"))
			{
				return;
			}

			if (!isUpdateAvailLimit())
			{
				//更新期限切れ
				dlg1ButtonsController dlgLimit = new dlg1ButtonsController(messages.getMsg("W005"), "017");
				NSApplication.SharedApplication.RunModalForWindow(dlgLimit.Window);
				dlgLimit.Close();
				dlgLimit.Dispose();
				return;
			}

			if (isLatestMapVersion())
			{
				return;
			}

			float downloadFileSize = 0F;
			if (!ckFreeSpace(txtTmpFilePath.StringValue, ref downloadFileSize)) return;

			long latestMapSize;
			long compressMapSize;
			if (!getMapSize(out latestMapSize, out compressMapSize)) return;

			//ダウンロードサイズ(GB)：分割数×0.1GB
			long splitCount = compressMapSize / 104857600L;
			float downloadSize = splitCount * 0.1f;
			dlg2ButtonsController dlgStart = new dlg2ButtonsController(messages.getMsg("I001").Replace("%1", downloadSize.ToString("F1")), "開始", "中止", "009");
			nint ret = NSApplication.SharedApplication.RunModalForWindow(dlgStart.Window);
			dlgStart.Close();
			dlgStart.Dispose();
			if (ret != dlg2ButtonsController.YES) return;

			// After confirmation the CID is stored and the server notified; only then is the temp
			// folder saved to settings and updateInfo.csv written, before screen 010 takes over.
			common.StoreProcCID();

			if (!updateStartNotify()) return;

			//設定ファイル保存
			Settings settings = new Settings();
			settings.TempFolder = txtTmpFilePath.StringValue;
			settings.Save();
			common.writeLog(common.ErrorLevel.Level3, "設定ファイルの一時フォルダ変更:" + txtTmpFilePath.StringValue);

			if (!saveUpdateData()) return;

			//画面010に遷移
			frm010MapUpdateController ctlUpdate = new frm010MapUpdateController(this);
			common.writeLog(common.ErrorLevel.Level3, "画面010へ遷移");
			View.Window.SetContentSize(ctlUpdate.View.Frame.Size);
			View.Window.ContentMaxSize = ctlUpdate.View.Frame.Size;
			View.Window.ContentMinSize = ctlUpdate.View.Frame.Size;
			firstView = true;
			this.View.Window.ContentView = ctlUpdate.View;
		}

		#endregion

		#region Helper methods

		private long GetDirectorySize(DirectoryInfo pDirInfo)
		{
			common.writeLog(common.ErrorLevel.Level3, "フォルダサイズ取得");
			// Sums only the files directly in the folder, through the overload below.
			long size = GetDirectorySize(pDirInfo, 0);
			common.writeLog(common.ErrorLevel.Level3, "フォルダサイズ取得 END");
			return size;
		}

		/// <summary>
		/// pCntには０を入れて呼ぶこと
		/// </summary>
		/// <param name="pDirInfo"></param>
		/// <param name="pCnt"></param>
		/// <returns></returns>
		private long GetDirectorySize(DirectoryInfo pDirInfo, int pCnt)
		{
			// A missing folder gives 0. An exception during enumeration, such as denied access,
			// returns the bytes counted so far.
			long lngSize = 0;
			if (!Directory.Exists(pDirInfo.FullName))
				return 0;

			try
			{
				//大容量ファイルの場合容量チェックに時間がかかるため直下のファイルのみ
				IEnumerable<FileInfo> files = pDirInfo.EnumerateFiles();

				foreach (FileInfo fi in files)
				{
					lngSize = lngSize + fi.Length;
				}
			}
			catch (Exception ex)
			{
				//暫定対策　フォルダアクセス拒否時にExceptionがでてくるため、取得済みサイズを返却
				common.writeLog(common.ErrorLevel.Level3, "フォルダサイズ取得失敗(アクセス拒否フォルダをスキップ)");
				common.writeLog(common.ErrorLevel.Level1, ex.Message);
				common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

			}

			return lngSize;
		}

		private double ToRoundUp(double pValue, int pDigits)
		{
			// Rounds away from zero at pDigits decimals: 1.23 with 1 → ceil(12.3)/10 = 1.3, and
			// −1.23 → floor(−12.3)/10 = −1.3.
			double mid = Math.Pow(10, pDigits);
			return pValue > 0 ? Math.Ceiling(pValue * mid) / mid : Math.Floor(pValue * mid) / mid;
		}

		private long convertByte(String pValue)
		{
			long rtnValue = 0;
			// The unit letter after the number selects a power of two: "1.5G" → 1610612736, "500M"
			// → 524288000, "4K" → 4096. G is checked before M and M before K. No unit letter, or a
			// letter at position 0, gives 0.
			pValue = pValue.ToUpper();
			if (pValue.IndexOf("G") > 0)
			{
				float fileSize = float.Parse(pValue.Substring(0, pValue.IndexOf("G")));
				rtnValue = (long)(fileSize * Math.Pow(2, 30));
			}
			else if (pValue.IndexOf("M") > 0)
			{
				float fileSize = float.Parse(pValue.Substring(0, pValue.IndexOf("M")));
				rtnValue = (long)(fileSize * Math.Pow(2, 20));
			}
			else if (pValue.IndexOf("K") > 0)
			{
				float fileSize = float.Parse(pValue.Substring(0, pValue.IndexOf("K")));
				rtnValue = (long)(fileSize * Math.Pow(2, 10));
			}

			return rtnValue;
		}

		/// <summary>
		/// 地図データ整合性チェック用
		/// 地図更新情報XMLからファイルサイズ情報を取得する
		/// </summary>
		/// <returns>FILE_NAME：KEY、SIZE：値</returns>
		private Dictionary<string, List<long>> getDicMapFileInfo(string mapVersion)
		{
			common.writeLog(common.ErrorLevel.Level3, "CHECK_FILELIST_SIZE取得");

			Dictionary<string, List<long>> retDic = new Dictionary<string, List<long>>();

			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(common.FILE_PATH_MAP_INFO);

				// XPath finds the first MAP whose MAP_VERSION text equals mapVersion. If there is
				// none, mapNode is null and the next line throws.
				string mapVerNodeStr = "CMU/YEAR/MAP/MAP_VERSION[text()='" + mapVersion + "']/..";
				XmlNode mapNode = xmlDoc.DocumentElement.SelectSingleNode(mapVerNodeStr);
				XmlNodeList checkSumNodes = mapNode.SelectNodes("CHECK_SUM");

				//SIZE
				for (int j = 0; j < checkSumNodes.Count; j++)
				{
					string filename = checkSumNodes[j].SelectSingleNode("FILE_NAME").InnerText;
					// SIZE must parse as uint. ALTERNATE_SIZE holds extra '@'-separated sizes, and
					// parts that do not parse are skipped: SIZE 90 with "100@200" gives [90, 100,
					// 200].
					long size = uint.Parse(checkSumNodes[j].SelectSingleNode("SIZE").InnerText);

					common.writeLog(common.ErrorLevel.Level3, "Filename:" + filename + "\tSIZE:" + size.ToString());

					List<long> sizes = new List<long>();
					sizes.Add(size);

					//ALTERNATE_SIZE
					XmlNode node = checkSumNodes[j].SelectSingleNode("ALTERNATE_SIZE");
					if(node!=null) 
					{
						string[] altsizes = node.InnerText.Trim().Split('@');
						foreach (var v in altsizes)
						{
							uint altsize;
							bool ret = uint.TryParse(v, out altsize);
							if (ret) 
							{
								common.writeLog(common.ErrorLevel.Level3, "Filename:" + filename + "\tALTERNATE_SIZE:" + altsize.ToString());
								sizes.Add(altsize);
							}
						}
					}

					// A repeated FILE_NAME makes Add throw; errors are logged and rethrown to
					// chkMapData.
					retDic.Add(filename, sizes);
				}
				return retDic;
			}
			catch (Exception ex) 
			{
				common.writeLog (common.ErrorLevel.Level1, ex.Message);
				common.writeLog (common.ErrorLevel.Level1, ex.StackTrace);
				throw;
			}
			finally 
			{
				common.writeLog (common.ErrorLevel.Level3, "CHECK_FILELIST_SIZE取得 END");
			}
		}

		/// <summary>
		/// 地図データ整合性チェック
		/// 地図更新情報XMLのファイル情報とSD内のファイル情報をチェックし、
		/// 同じなら地図データを整合性あり、違うなら破損の判定
		/// </summary>
		/// <param name="mapVersion"></param>
		/// <returns></returns>
		private bool chkMapData(string mapVersion)
		{
			common.writeLog(common.ErrorLevel.Level3, "地図データチェック");
			common.writeLog(common.ErrorLevel.Level3, mapVersion);

			bool ret = true;

			try
			{
				// DUMMYVOLUME as the first drive means no readable file system, so the map counts
				// as corrupt.
				if (common.SdDrive.firstDriver.Equals("DUMMYVOLUME"))
				{
					common.writeLog(common.ErrorLevel.Level3, "ファイルシステム取得不可：" + common.SdDrive.deviceName);
					ret = false;
				}
				else 
				{
					//SD内のファイル名とサイズの一覧を取得
					IEnumerable<FileInfo> diFiles = new DirectoryInfo(common.SdDrive.firstDriver).EnumerateFiles();
					// Only top-level files on the card are compared, and files the XML does not
					// list are ignored.
					var sdFileInfo = new Dictionary<string, long>();
					foreach (var v in diFiles)
					{
						long size = v.Length;

						sdFileInfo.Add(Path.GetFileName(v.FullName), size);
					}

					//地図更新情報からファイルサイズ情報を取得
					var mapFileInfo = getDicMapFileInfo(mapVersion);

					// Every listed file must exist with one of its allowed sizes. The first
					// missing file or size mismatch gives false.
					foreach (var v in mapFileInfo)
					{
						if (sdFileInfo.ContainsKey(v.Key))
						{
							//地図データあり、サイズ違いならFalse
							if (!v.Value.Contains(sdFileInfo[v.Key]))
							{
								common.writeLog(common.ErrorLevel.Level3, "サイズ差異あり：" + v.Key);
								ret = false;
								break;
							}
						}
						else
						{
							//地図データなしならFalse
							common.writeLog(common.ErrorLevel.Level3, "ファイルなし：" + v.Key);
							ret = false;
							break;
						}
					}
				}
				return ret;
			}
			catch (Exception)
			{
				// Any exception, including a version missing from the XML, counts as corrupt data.
				ret = false;
				return ret;
			}
			finally
			{
				common.writeLog(common.ErrorLevel.Level3, "地図データチェック END");
			}
		}
		#endregion

		/// <summary>
		/// Disposes each outlet and clears its reference; outlets that are already null are
		/// skipped.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (btnEnd != null) {
				btnEnd.Dispose ();
				btnEnd = null;
			}

			if (btnFileRef != null) {
				btnFileRef.Dispose ();
				btnFileRef = null;
			}

			if (btnSDReload != null) {
				btnSDReload.Dispose ();
				btnSDReload = null;
			}

			if (btnUpdate != null) {
				btnUpdate.Dispose ();
				btnUpdate = null;
			}

			if (lblCapMapVersion != null) {
				lblCapMapVersion.Dispose ();
				lblCapMapVersion = null;
			}

			if (lblCapMapVersionAft != null) {
				lblCapMapVersionAft.Dispose ();
				lblCapMapVersionAft = null;
			}

			if (lblCapUpdExists != null) {
				lblCapUpdExists.Dispose ();
				lblCapUpdExists = null;
			}

			if (lblCmuVersion != null) {
				lblCmuVersion.Dispose ();
				lblCmuVersion = null;
			}

			if (lblMapVersion != null) {
				lblMapVersion.Dispose ();
				lblMapVersion = null;
			}

			if (lblMapVersionAft != null) {
				lblMapVersionAft.Dispose ();
				lblMapVersionAft = null;
			}

			if (lblSDInsertMsg != null) {
				lblSDInsertMsg.Dispose ();
				lblSDInsertMsg = null;
			}

			if (lblUpdExists != null) {
				lblUpdExists.Dispose ();
				lblUpdExists = null;
			}

			if (lblUpdLimit != null) {
				lblUpdLimit.Dispose ();
				lblUpdLimit = null;
			}

			if (lblUpdMapInfo != null) {
				lblUpdMapInfo.Dispose ();
				lblUpdMapInfo = null;
			}

			if (txtTmpFilePath != null) {
				txtTmpFilePath.Dispose ();
				txtTmpFilePath = null;
			}

			if (btnManual != null) {
				btnManual.Dispose ();
				btnManual = null;
			}

			if (btnLicense != null) {
				btnLicense.Dispose ();
				btnLicense = null;
			}
		}

	}
}
