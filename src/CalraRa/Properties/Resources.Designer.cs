namespace CalraRa.Properties {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CalraRa.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   すべてについて、現在のスレッドの CurrentUICulture プロパティをオーバーライドします
        ///   現在のスレッドの CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   指定パラメータが無効ですに類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string ERROR_INVALID_PARAM {
            get {
                return ResourceManager.GetString("ERROR_INVALID_PARAM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   指定された期間のデータがありません。の類似したローカライズされた文字列を検索します。
        /// </summary>
        internal static string ERROR_NO_DATA {
            get {
                return ResourceManager.GetString("ERROR_NO_DATA", resourceCulture);
            }
        }
        
        /// <summary>
        ///   必須の起動パラメータが指定されていません。終了します。に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string ERROR_NO_INDISPENSABLE_PARAM {
            get {
                return ResourceManager.GetString("ERROR_NO_INDISPENSABLE_PARAM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap 型のローカライズされたリソースを検索します。
        /// </summary>
        internal static System.Drawing.Bitmap Image_Error {
            get {
                object obj = ResourceManager.GetObject("Image_Error", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap 型のローカライズされたリソースを検索します。
        /// </summary>
        internal static System.Drawing.Bitmap Image_Normal {
            get {
                object obj = ResourceManager.GetObject("Image_Normal", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap 型のローカライズされたリソースを検索します。
        /// </summary>
        internal static System.Drawing.Bitmap Image_Transparency {
            get {
                object obj = ResourceManager.GetObject("Image_Transparency", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap 型のローカライズされたリソースを検索します。
        /// </summary>
        internal static System.Drawing.Bitmap Image_Unknown {
            get {
                object obj = ResourceManager.GetObject("Image_Unknown", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap 型のローカライズされたリソースを検索します。
        /// </summary>
        internal static System.Drawing.Bitmap Image_Warning {
            get {
                object obj = ResourceManager.GetObject("Image_Warning", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Icon 型のローカライズされたリソースを検索します。
        /// </summary>
        internal static System.Drawing.Icon MainIcon {
            get {
                object obj = ResourceManager.GetObject("MainIcon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   ユーザーの中断により処理を終了しますに類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string MSG_BEGIN_ABORT {
            get {
                return ResourceManager.GetString("MSG_BEGIN_ABORT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Abortキーが押下されました。終了します。に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string MSG_END_ABORT {
            get {
                return ResourceManager.GetString("MSG_END_ABORT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DB に接続しますに類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string MSG_TASK_CONNECT_DB {
            get {
                return ResourceManager.GetString("MSG_TASK_CONNECT_DB", resourceCulture);
            }
        }
        
        /// <summary>
        ///   データベースを読み込みますに類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string MSG_TASK_LOAD_FILE {
            get {
                return ResourceManager.GetString("MSG_TASK_LOAD_FILE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   レポートを出力しますに類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string MSG_TASK_SAVE_REPORT {
            get {
                return ResourceManager.GetString("MSG_TASK_SAVE_REPORT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   {0} の文字列出力処理中ですに類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string MSG_TASK_SHEET_MAINPROCESSING {
            get {
                return ResourceManager.GetString("MSG_TASK_SHEET_MAINPROCESSING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   {0} のクリーンアップ処理中ですに類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string MSG_TASK_SHEET_POSTPROCESSING {
            get {
                return ResourceManager.GetString("MSG_TASK_SHEET_POSTPROCESSING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   {0} の読み込み処理中ですに類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string MSG_TASK_SHEET_PREPROCESSING {
            get {
                return ResourceManager.GetString("MSG_TASK_SHEET_PREPROCESSING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   HTML テンプレートに類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string template_main {
            get {
                return ResourceManager.GetString("template_main", resourceCulture);
            }
        }
        
        /// <summary>
        ///   v\:* {
        ///    behavior: url(#default#VML);
        ///}
        ///
        ///o\:* {
        ///    behavior: url(#default#VML);
        ///}
        ///
        ///w\:* {
        ///    behavior: url(#default#VML);
        ///}
        ///.image_area {
        ///    position: absolute;
        ///    z-index: 0;
        ///    margin: 0pt 0pt 0pt 0pt;
        ///    padding: 0px;
        ///}
        ///.image_area_big {
        ///    position: absolute;
        ///    z-index: 0;
        ///    margin: 0pt 0pt 0pt 0pt;
        ///    padding: 0px;
        ///}
        ///.tooltip_area {
        ///    position: absolute;
        ///    z-index: 10;
        ///    margin: 0pt 0pt 0pt 0pt;
        ///    padding: 0px;
        ///}
        ///.tooltip_area_big {
        ///    position: absolute;
        ///    z-index: 10;
        ///    margin: 0pt 0pt 0pt 0pt;
        ///    padding: 0px;
        ///}
        ///.com_area {
        ///    position: absolute;
        ///    z-index: 10;
        ///    margin: 0pt 0pt 0pt 0pt;
        ///    padding: 0px;
        ///}
        ///.com_area_big {
        ///    position: absolute;
        ///    z- [残りの文字列は切り詰められました]&quot;; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string template_style {
            get {
                return ResourceManager.GetString("template_style", resourceCulture);
            }
        }
        
        /// <summary>
        ///   使用方法:
        ///  CalraRa.exe //file FilePath | //directory DirPath [//name FileName] //target objects //mhtml MhtmlFileName | //xlsx XlsxFileName [options]
        ///
        ///--Indispensable--
        /////file
        ///    単一ファイル出力であることを指定します。
        ///    値には、読み取りアーカイブファイルパスを指定します。
        /////directory
        ///    複数ファイル出力であることを指定します。
        ///    値には、読み取りアーカイブが格納されているディレクトリのパスを指定します。
        /////target
        ///    監視対象を指定します。
        ///    値には、対象ホスト／対象VMを指定します。
        /////mhtml
        ///    読み取りアーカイブファイルパスに従い、MHTML形式で複数ファイルを出力し [残りの文字列は切り詰められました]&quot;; に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string USAGE {
            get {
                return ResourceManager.GetString("USAGE", resourceCulture);
            }
        }
    }
}
