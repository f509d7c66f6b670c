using System;
using System.Collections.Generic;

namespace CalraRa
{
    /// <summary>
    /// シート情報の基本クラスです。
    /// </summary>
    internal abstract class Sheet
    {
        //
        // プロパティ
        //
        public string Name { get; protected set; }  // 出力名称
        //
        // プロテクテッド メソッド
        //
        /// <summary>
        /// 指定の設備名称から、設備表示名称を取得します。
        /// </summary>
        protected string ToDisplayName(List<RenleZa.ArchiveDb.Target> targetList, string targetName)
        {
            // Only the first target whose Name matches is used, so a later duplicate is never
            // reached. A null list throws.
            int index = targetList.FindIndex((RenleZa.ArchiveDb.Target target) => target.Name == targetName);
            // An unknown name yields an empty string rather than null, so callers cannot tell it
            // apart from a target whose display name is empty.
            if (index < 0) return "";
            return targetList[index].DisplayName;
        }
        /// <summary>
        /// 指定の設備表示名称から、設備名称を取得します。
        /// </summary>
        protected string ToName(List<RenleZa.ArchiveDb.Target> targetList, string targetDisplayName)
        {
            // This is the reverse of ToDisplayName, and again the first display-name match wins.
            int index = targetList.FindIndex((RenleZa.ArchiveDb.Target target) => target.DisplayName == targetDisplayName);
            // No match also gives an empty string here.
            if (index < 0) return "";
            return targetList[index].Name;
        }
        //
        // パブリック メソッド
        //
        /// <summary>
        /// 基本データ等の読み込み、変換を事前に行います。
        /// </summary>
        /// <param name="beginDateTime">表示範囲開始日時</param>
        /// <param name="endDateTime">表示範囲終了日時</param>
        public abstract void Preprocessing(DateTime beginDateTime, DateTime endDateTime);
        /// <summary>
        /// 事前処理で読み込んだ、基本データ等から必要な情報を抽出し、またデータを追加し、出力文字列を生成します。
        /// </summary>
        /// <param name="html">出力元ファイル文字列</param>
        public abstract void Mainprocessing(ref string html);
        /// <summary>
        /// 事後処理を行います。
        /// </summary>
        /// <param name="html">出力元ファイル文字列</param>
        public abstract void Postprocessing(ref string html);
        /// <summary>
        /// 必要のない行の削除を行います。
        /// </summary>
        /// <param name="html">出力元ファイル文字列</param>
        public abstract void Remove(ref string html);
    } // public abstract class Sheet
}
