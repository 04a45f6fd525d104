/*
 * Routes log calls from the static SendLogKit facade to a native logging plugin, using an
 * implementation of AbstractSendLog that is chosen once in Initialize from Application.platform.
 * The Android implementation binds to a plugin library by name, while the iOS one binds to
 * functions linked into the app itself. Both implementations are thin wrappers that pass their
 * arguments straight to the native functions, converting LOGLEVEL to int. The facade keeps the
 * chosen implementation in the shared static field sendLog, so Initialize must run first. Until
 * then, and on any platform other than Android or iOS, every other facade method logs an error and
 * does nothing. The PostLog overloads turn their input into "key|value" lines ending in a newline
 * before passing it on.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace brameren.SendLog
{

    /// <summary>
    /// ログレベル
    /// </summary>
    public enum LOGLEVEL{
        /// <summary>
        /// The native functions receive these values as integers, DEBUG = 0 through CRITICAL = 4.
        /// Reordering or inserting members changes the numbers the plugin sees.
        /// </summary>
        DEBUG = 0,
        INFO,
        WARNING,
        ERROR,
        CRITICAL
	};


	/// <summary>
	/// 送信ログインターフェイス
	/// </summary>
	public abstract class AbstractSendLog
	{
        /// <summary>
		/// 初期化
		/// </summary>
        public abstract void Initialize( string appName, string envName, string deviceID, string serverURL );

		/// <summary>
		/// タグ設定追加
		/// </summary>
        public abstract void AddTagSetting(string tagPattern);

		/// <summary>
		/// タグ設定追加
		/// </summary>
        public abstract void AddTagSetting( string tagPattern, int bufferLimit, double interval, int retryMax, LOGLEVEL logLevelThreshold );

		/// <summary>
		/// ログの送信
		/// </summary>
        public abstract void PostLog( string data, string tag, LOGLEVEL logLevel );
        
		/// <summary>
		/// デバイスID設定
		/// </summary>
        public abstract void SetDeviceID( string deviceID );
        
		/// <summary>
		/// 出力対象のタグのログレベル設定
		/// </summary>
        public abstract void SetLogLevelThreshold( string tagPattern, int logLevel );
        
		/// <summary>
		/// ログを完全にクリアする
		/// </summary>
        public abstract void LogClear();
	}

	/// Android専用の送信ログクラス
	public class SendLogAndroid : AbstractSendLog
	{
		/// <summary>
		/// On Android, Unity resolves this name to a plugin library bundled with the app. Every
		/// extern declaration below must match an exported symbol in it by name and signature.
		/// </summary>
		private const string LIBNAME = "UnitySendLogKit";
        [DllImport(LIBNAME)]
        private static extern void SendLogKit_Initialize( string appName, string envName, string deviceID, string serverURL );
	    [DllImport (LIBNAME)]
	    private static extern void SendLogKit_AddTagSetting_1( string tagPattern );
	    [DllImport (LIBNAME)]
	    private static extern void SendLogKit_AddTagSetting_2( string tagPattern, int bufferLimit, double interval, int retryMax, int logLevelThreshold );
	    [DllImport (LIBNAME)]
	    private static extern void SendLogKit_PostLog(string data, string tag, int logLevel);
	    [DllImport (LIBNAME)]
	    private static extern void SendLogKit_SetDeviceID( string deviceID );
	    [DllImport (LIBNAME)]
	    private static extern void SendLogKit_SetLogLevelThreshold( string tagPattern, int logLevel );
	    [DllImport (LIBNAME)]
	    private static extern void SendLogKit_LogClear();

		public override void Initialize(string appName, string envName, string deviceID, string serverURL)
		{
		    SendLogKit_Initialize( appName, envName, deviceID, serverURL );
		}
	    public override void AddTagSetting( string tagPattern )
		{
		    SendLogKit_AddTagSetting_1( tagPattern );
		}
	    public override void AddTagSetting( string tagPattern, int bufferLimit, double interval, int retryMax, LOGLEVEL logLevelThreshold )
		{
		    // The enum is cast to int because the native signature takes an int. For example,
		    // LOGLEVEL.WARNING is passed as 2.
		    SendLogKit_AddTagSetting_2( tagPattern, bufferLimit, interval, retryMax, (int)logLevelThreshold );
		}
	    public override void PostLog(string data, string tag, LOGLEVEL logLevel)
		{
		    SendLogKit_PostLog( data, tag, (int)logLevel );
		}
	    public override void SetDeviceID( string deviceID )
		{
		    SendLogKit_SetDeviceID( deviceID );
		}
	    /// <summary>
	    /// Unlike AddTagSetting, this method takes a raw int rather than LOGLEVEL, so callers must
	    /// pass the enum's numeric value themselves, such as 3 for ERROR.
	    /// </summary>
	    public override void SetLogLevelThreshold( string tagPattern, int logLevel )
		{
		    SendLogKit_SetLogLevelThreshold( tagPattern, logLevel );
		}
	    public override void LogClear()
		{
		    SendLogKit_LogClear();
		}
	}

	/// iOS専用の送信ログクラス
	public class SendLogIOS : AbstractSendLog
	{
		/// <summary>
		/// "__Internal" makes the runtime look up these functions in the app's own statically
		/// linked binary, as iOS requires, instead of loading a separate library.
		/// </summary>
		private const string LIBNAME = "__Internal";
        [DllImport(LIBNAME)]
        private static extern void SendLogKit_Initialize( string appName, string envName, string deviceID, string serverURL );
	    [DllImport (LIBNAME)]
	    private static extern void SendLogKit_AddTagSetting_1( string tagPattern );
	    [DllImport (LIBNAME)]
	    private static extern void SendLogKit_AddTagSetting_2( string tagPattern, int bufferLimit, double interval, int retryMax, int logLevelThreshold );
	    [DllImport (LIBNAME)]
	    private static extern void SendLogKit_PostLog(string data, string tag, int logLevel);
	    [DllImport (LIBNAME)]
	    private static extern void SendLogKit_SetDeviceID( string deviceID );
	    [DllImport (LIBNAME)]
	    private static extern void SendLogKit_SetLogLevelThreshold( string tagPattern, int logLevel );
	    [DllImport (LIBNAME)]
	    private static extern void SendLogKit_LogClear();

		public override void Initialize(string appName, string envName, string deviceID, string serverURL)
		{
		    SendLogKit_Initialize( appName, envName, deviceID, serverURL );
		}
	    public override void AddTagSetting( string tagPattern )
		{
		    SendLogKit_AddTagSetting_1( tagPattern );
		}
	    public override void AddTagSetting( string tagPattern, int bufferLimit, double interval, int retryMax, LOGLEVEL logLevelThreshold )
		{
		    SendLogKit_AddTagSetting_2( tagPattern, bufferLimit, interval, retryMax, (int)logLevelThreshold );
		}
	    public override void PostLog(string data, string tag, LOGLEVEL logLevel)
		{
		    SendLogKit_PostLog( data, tag, (int)logLevel );
		}
	    public override void SetDeviceID( string deviceID )
		{
		    SendLogKit_SetDeviceID( deviceID );
		}
	    public override void SetLogLevelThreshold( string tagPattern, int logLevel )
		{
		    SendLogKit_SetLogLevelThreshold( tagPattern, logLevel );
		}
	    public override void LogClear()
		{
		    SendLogKit_LogClear();
		}
	}


	/// デフォルトのログデータ（キー、バリューともにstring)
	public class LogData:Dictionary<string,string>{}

    /// <summary>
    /// ログ送信キット
    /// </summary>
    public static class SendLogKit
    {
        /// 送信ログ
        public static AbstractSendLog sendLog = null;


        /// <summary>
        /// 初期化
        /// </summary>
        public static void Initialize( string appName, string envName, string deviceID, string serverURL )
        {
	        // Any platform other than Android or iOS, including the Unity editor, matches neither
	        // case and leaves sendLog unchanged. Calling Initialize again on a device replaces the
	        // previous instance.
	        switch (Application.platform) {
			case RuntimePlatform.Android:
				sendLog = new SendLogAndroid();
				break;
			case RuntimePlatform.IPhonePlayer:
				sendLog = new SendLogIOS();
				break;
			}
			// This path returns silently, unlike the other facade methods, which log "SendLog
			// null" before returning.
			if (sendLog == null) {
				return;
			}
			sendLog.Initialize( appName, envName, deviceID, serverURL );
        }
	    /// <summary>
	    /// タグ設定追加
	    /// </summary>
	    public static void AddTagSetting( string tagPattern )
	    {
	        // This guard is repeated in every facade method. Calls made before Initialize, or on
	        // an unsupported platform, are dropped after logging an error.
	        if (sendLog == null) {
				Debug.LogError("SendLog null ");
			    return;
	        }
			sendLog.AddTagSetting( tagPattern );
		}
	    /// <summary>
	    /// タグ設定追加
	    /// </summary>
	    public static void AddTagSetting( string tagPattern, int bufferLimit, double interval, int retryMax, LOGLEVEL logLevelThreshold )
	    {
	        if (sendLog == null) {
				Debug.LogError("SendLog null ");
			    return;
	        }
			sendLog.AddTagSetting( tagPattern, bufferLimit, interval, retryMax, logLevelThreshold );
		}

        /// <summary>
        /// ログを送信する
        /// </summary>
		public static void PostLog( string key, string message, string tag, LOGLEVEL logLevel )
		{
	        if (sendLog == null) {
				Debug.LogError("SendLog null ");
			    return;
	        }
			// The key cannot contain '|', which separates the key from the value, and the message
			// cannot contain '\n', which ends a record. For example, key "a|b" with message "x\ny"
			// becomes "a_b|x y\n". Only these two characters are replaced, so a '|' in the message
			// or a '\r' is passed through unchanged. A null key or message throws
			// NullReferenceException here.
			string data = key.Replace('|', '_') + "|" + message.Replace('\n', ' ') + "\n";
			sendLog.PostLog(data, tag, logLevel);
		}
        /// <summary>
        /// ログを送信する
        /// </summary>
		public static void PostLog( string message, string tag, LOGLEVEL logLevel )
		{
		    // Uses the fixed key "message". For example, PostLog("hi", tag, INFO) sends
		    // "message|hi\n".
		    SendLogKit.PostLog("message", message, tag, logLevel);
		}
        /// <summary>
        /// ログを送信する
        /// </summary>
		public static void PostLog( LogData data, string tag, LOGLEVEL logLevel )
	    {
	        if (sendLog == null) {
				Debug.LogError("SendLog null ");
			    return;
	        }
			// An empty LogData still results in a call to the native PostLog, with an empty
			// string.
			string strData = String.Empty;
			foreach ( KeyValuePair<string,string> kv in data ) {
				// Each entry is encoded with the same rules as the single-key overload, and the
				// lines are joined in the dictionary's enumeration order. For example,
				// {"k":"v","n":"1"} becomes "k|v\nn|1\n". A null value throws
				// NullReferenceException.
				strData += kv.Key.Replace('|', '_') + "|" + kv.Value.Replace('\n', ' ') + "\n";
			}
			sendLog.PostLog(strData, tag, logLevel);
		}
		/// <summary>
		/// デバイスID設定
		/// </summary>
		public static void SetDeviceID( string deviceID )
		{
	        if (sendLog == null) {
				Debug.LogError("SendLog null ");
			    return;
	        }
			// Passes the new device ID straight to the native side, which replaces the ID given to
			// Initialize.
			sendLog.SetDeviceID( deviceID );
		}
		/// <summary>
		/// 出力対象のタグのログレベル設定
		/// </summary>
		public static void SetLogLevelThreshold( string tagPattern, int logLevel )
	    {
	        if (sendLog == null) {
				Debug.LogError("SendLog null ");
			    return;
	        }
			sendLog.SetLogLevelThreshold( tagPattern, logLevel );
		}
	    /// <summary>
	    /// ログを完全にクリアする
	    /// </summary>
	    public static void LogClear()
	    {
	        if (sendLog == null) {
				Debug.LogError("SendLog null ");
			    return;
	        }
			// Only forwards the request; clearing the log is done entirely by the native plugin.
			sendLog.LogClear();
		}
    }
}
