#define TRYALL
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace Hypvmng
{
    public partial class HypOperations
    {
        #region const(VM情報ファイル)
        /// <summary>
        /// MicrosoftでＶＭを作成する情報クラス名例
        /// </summary>
        public const int wmiSystemClassV1 = 1;
        
        /// <summary>
        /// MicrosoftでＶＭを作成する情報クラス名例
        /// </summary>
        public const int wmiSystemClassV2 = 2;

        public const uint WMI_JOB_STARTED = ReturnCode.Started;
        public const int EC_ERROR_VM_NOT_FOUND = ErrorCodes.ErrorFindVm;
        public const int EC_ERROR_VM_NOT_CREATE = ErrorCodes.ErrorCreateVm;
        public const int EC_ERROR_CP_NOT_CREATE = ErrorCodes.ErrorCreateCheckpoint;
        public const int EC_ERROR_CONVERT_RCT_SNAPSHOT = ErrorCodes.ErrorCreateReferencePoint;
        public const int EC_ERROR_EXPORT_RCT_SNAPSHOT = ErrorCodes.ErrorExportCheckPoint;
        public const int EC_ERROR_CHECK_POINT_IS_MISSING = ErrorCodes.ErrorGetCheckpoint;
        public const int EC_ERROR_IMPORTDEF_FAILED = ErrorCodes.ErrorImportSystemDef;
        #endregion

        #region private(lockアクセス/COMPLUSvirtman)
        /// <summary>
        /// ロック状態
        /// </summary>
        private bool bIsLocked = false;

        /// <summary>
        /// ログ出力の有無
        /// </summary>
        public static bool bWriteLog;

        /// <summary>
        /// ロック状態
        /// </summary>
        private void LockAndWait(bool bLock)
        {
            if (bIsLocked) { }
        }
        #endregion

        #region public static(VM設定情報 取得/MS/Microsoft事例)
        /// <summary>
        /// wmi SystemClassのバージョンに応じたVM情報ファイル内容を取得する
        /// </summary>
        /// <param name="scope">WMIのスコープ</param>
        /// <param name="strVmName">作成したいＶＭの名称</param>
        /// <param name="strNotes">仮説情報</param>
        /// <param name="nVer">HyperV Ver 1,Ver2を指定する</param>
        /// <param name="wmiType">使用しているwmiのClassの種類（複数ある）</param>
        /// <param name="strConfigPath">VMの情報を保存する場所</param>
        /// <param name="bEnableSecureBoot">セキュア起動を使う場合はtrue 第２世代ゲストOSでのみ指定可能</param>
        /// <returns></returns>
        static private string GetVirtualSystemGlobalSettingDataInstance(
            System.Management.ManagementScope scope,
            string strVmName,
            string strNotes,
            int nVer,
            int wmiType,
            string strConfigPath,
            bool bEnableSecureBoot = true)
        {
            const string METHOD_NAME = "GetVirtualSystemGlobalSettingDataInstance";

            Logger.WriteLogLine("Begin " + METHOD_NAME);
            // クラスを生成
            System.Management.ManagementPath path = null;
            // Construct and prepare the method parameters
            String GlobalSettingData = "1.0";

            // wmi SystemClassのバージョンに応じたVM情報ファイル内容を取得する
            // 1 or 2
            if (wmiSystemClassV1 == wmiType)
            {
                path = new ManagementPath("Msvm_VirtualSystemGlobalsettingData");
            }
            if (wmiSystemClassV2 == wmiType)
            {
                path = new ManagementPath("Msvm_VirtualSystemSettingData");
            }
            // HyperV Version Ver 1 or Ver 2
            if (1 == nVer)
            {
                GlobalSettingData = "Microsoft:Hyper-V:Subtype:1";
            }
            if (2 == nVer)
            {
                GlobalSettingData = "Microsoft:Hyper-V:Subtype:2";
            }
            // VM情報ファイルが無ければ新規作成する
            System.Management.ManagementClass classObj =
                new System.Management.ManagementClass(scope, path, null);
            // VM情報ファイルがあればVM情報ファイルを新規に作り直す
            System.Management.ManagementObject obj = null;
            try
            {
                obj = classObj.CreateInstance();
            }
            catch (Exception ex)
            {
                Logger.WriteLogLine(ex.ToString());
                throw;
            }
            // VM 第２世代 対応 
            // 第２世代のＶＭではpathがnullという内容のエラーが出るので対応
            // あとは第１世代と第２世代でプロパティが違うという点でエラーがでている可能性がある
            // WinXp+Hype1でのブート順は「光学ドライブ－ネットワーク－ハードディスク－フロッピー」
            // Vista+Hype2では「ハードディスク－ネットワーク＋－フロッピー－フロッピー（？）」
            // であるので、共通の指定とした「ネットワーク＋－オプティカル－ハードドライブ－フロッピー」
            if (wmiSystemClassV2 == wmiType)
            {
                ushort[] bootOrder = new ushort[4];
                bootOrder[0] = 2;
                bootOrder[1] = 1;
                bootOrder[2] = 3;
                bootOrder[3] = 0;
                Logger.WriteLogLine("Set boot order 2,1,3,0");

                obj["BootOrder"] = bootOrder;
                if (2 == nVer)
                {
                    obj["SecureBootEnabled"] = bEnableSecureBoot;
                }

                if (strConfigPath.Length > 0)
                {
                    obj["ConfigurationDataRoot"] = strConfigPath;
                }
            }
            // 共通呼び出しメソッドに渡されたプロパティ（strVmName = VM名）をＶＭ情報ファイルに追加
            obj["ElementName"] = strVmName;
            obj["Description"] = "LantaTra Virtual Machine";
            obj["Caption"] = "LantaTra Virtual machine";
            if (wmiSystemClassV2 == wmiType)
            {
                // strNotes は string[]で入ってきたもの
                obj["Notes"] = new string[] { strNotes };
            }

            // ＶＭにスナップショットが含まれているとＩＣが登録できない問題の対応回避策
            // PAから自動でスナップショットが入ることへの対応
            // 該当ＶＭのＩＣのインストール完了まではスナップショットを取らず、取得も行われないようにするためＶＭの定義ファイル自体でスナップショットが設定されないようにしている
            try
            {
                // VM情報ファイルに設定する内容
                //（string）で囲まれた VirtualSystemSubTypeの内容はVM-Optionに設定する内容
                //（bool）で囲まれた AutomaticSnapShotEnableはチェックを2回入れると解除できない設定（おそらくＶＭ定義ファイルに入っていればランタイムはDefalutチェックとなっている）
                obj["VirtualSystemSubType"] = GlobalSettingData;
                Logger.WriteLogLine("Set AutomaticSnapshotsEnabled = false");
                obj["AutomaticSnapshotsEnabled"] = false;
            }
            catch (System.Exception ex)
            {
                Logger.WriteLogLine(ex.ToString());
            }

            // プロパティを付与したＶＭ情報ファイルを記述
            string text = obj.GetText(TextFormat.CimDtd20);

            // メモリを解放
            if (obj != null)
            {
                obj.Dispose();
            }
            // メモリを解放
            if (classObj != null)
            {
                classObj.Dispose();
            }
            // ＶＭ情報ファイルの内容を返す
            Logger.WriteLogLine("End " + METHOD_NAME);
            return text;
        }
        
        /// <summary>
        /// テスト用の関数（nMultの11倍を返す）
        /// </summary>
        /// <param name="nMult">テスト用パラメータ</param>
        /// <returns></returns>
        public static int TestThisFunction(int nMult)
        {
            return nMult * 11;
        }
        #endregion

        #region public(VM操作コマンド/COMPLUSvirtman)
        /// <summary>
        /// プロパティの一覧をタグ形式でファイルに書き出す
        /// </summary>
        private static void WriteOutProps(ref StreamWriter outputFile, ref PropertyDataCollection properties)
        {
            foreach (PropertyData prop in properties)
            {
                try
                {
                    outputFile.WriteLine(string.Format("<{0}>{1}</{0}>", prop.Name.Replace("&", "&amp;"), prop.Value.ToString().Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// プロパティの一覧をタグ形式でログに書き出す
        /// </summary>
        private static void WriteOutPropsLog(ref PropertyDataCollection properties)
        {
            foreach (PropertyData prop in properties)
            {
                try
                {
                    Logger.WriteLogLine(string.Format("<{0}>{1}</{0}>", prop.Name.Replace("&", "&amp;"), prop.Value.ToString().Replace("&", "&amp;")));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// 仮想化システムの通知しているDeduplicationの除外ファイルを返す
        /// </summary>
        /// <param name="lstDedupInfo">重複度IDが記述される</param>
        /// <returns></returns>
        public static int GetDedpExcludeFiles(out List<DeduplicationInfo> lstDedupInfo)
        {
            Logger.WriteLogLine("Start HypervOperations::GetDedpExcludeFiles");

            int nResult = 0;

            List<DeduplicationInfo> list = new List<DeduplicationInfo>();
            lstDedupInfo = list;

            GlobalVars globalVars = new GlobalVars();
            string sVersion;

            try
            {
                sVersion = string.Format("\\\\{0}\\root\\Microsoft\\Windows\\Deduplication", ".");
                globalVars.m_DedupeScope = new ManagementScope(sVersion, null);
                globalVars.m_DedupeScope.Connect();
            }
            catch (Exception ex)
            {
                Logger.WriteLogLine("Cannot create dedup object, does this machine support deduplication and is it enabled? : " + ex.Message);
                return 0;
            }

            if (globalVars.m_DedupeScope.IsConnected)
            {
                Logger.WriteLogLine("Query for deduplication information");
                // Query the dedup information
                ObjectQuery queryMem = new ObjectQuery("SELECT * FROM MSFT_DedupVolume");
                ManagementObjectSearcher seachMem = new ManagementObjectSearcher(globalVars.m_DedupeScope, queryMem);
                ManagementObjectCollection moc = seachMem.Get();

                try
                {
                    DeduplicationInfo dedupInfo;

                    foreach (ManagementObject mo in moc)
                    {
                        dedupInfo.Enabled = (Boolean)mo["Enabled"];
                        dedupInfo.VolumeId = mo["VolumeId"].ToString();
                        dedupInfo.Volume = mo["Volume"].ToString();
                        dedupInfo.ExcludeFileType = (string[])mo["ExcludeFileType"];
                        dedupInfo.ExcludeFileTypeDefault = new string[1];
                        dedupInfo.ExcludeFolder = (string[])mo["ExcludeFolder"];
                        dedupInfo.NoCompressionFileType = (string[])mo["NoCompressionFileType"];

                        Logger.WriteLogLine(string.Format("Item Enabled {0}", dedupInfo.Enabled));

                        if (dedupInfo.VolumeId != null)
                        {
                            Logger.WriteLogLine(string.Format("Item VolumeId {0}", dedupInfo.VolumeId));
                        }
                        if (dedupInfo.Volume != null)
                        {
                            Logger.WriteLogLine(string.Format("Item Volume {0}", dedupInfo.Volume));
                        }
                        if (dedupInfo.ExcludeFileType != null)
                        {
                            Logger.WriteLogLine(string.Format("Item ExcludeFileType {0}", string.Join(", ", dedupInfo.ExcludeFileType)));
                        }
                        if (dedupInfo.ExcludeFileTypeDefault != null)
                        {
                            Logger.WriteLogLine(string.Format("Item ExcludeFileTypeDefault {0}", dedupInfo.ExcludeFileTypeDefault));
                        }
                        if (dedupInfo.ExcludeFolder != null)
                        {
                            Logger.WriteLogLine(string.Format("Item ExcludeFolder {0}", string.Join(", ", dedupInfo.ExcludeFolder)));
                        }
                        if (dedupInfo.NoCompressionFileType != null)
                        {
                            Logger.WriteLogLine(string.Format("Item NoCompressionFileType {0}", string.Join(", ", dedupInfo.NoCompressionFileType)));
                        }

                        list.Add(dedupInfo);
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLogLine("Error aquiring deduplication information: " + ex.ToString());
                }
            }

            Logger.WriteLogLine("Complete GetDedpExcludeFiles");

            return nResult;
        }
        
        /// <summary>
        /// pExtInfoにＶＭ情報を返す
        /// </summary>
        /// <param name="pExtInfo">VM情報の返すを格納する</param>
        /// <param name="computer">ＶＭ情報</param>
        /// <returns></returns>
        public static int GetVmInformationExt(ref VmGuestInfo pExtInfo, ManagementObject computer)
        {
            const string METHOD_NAME = "GetVmInformation";
            int nResult = 0;

            Logger.WriteLogLine("**");
            Logger.WriteLogLine("Start HypervOperations::" + METHOD_NAME);

            try
            {
                // Key Value Pairの取得
                ManagementObjectCollection co = computer.GetRelated("Msvm_KvpExchangeComponent");
                if (null != co)
                {
                    foreach (ManagementObject o in co)
                    {
                        // Get namevaluecollection
                        // data[] variable contains all exchange items exposed by the VM component
                        string[] strings = (string[])o["GuestIntrinsicExchangeItems"];

                        // m_strGuestOsName = GuestOperatingSystem
                        //   Guest operating system
                        // m_strFQDN = FullyQualifiedDomainName
                        //   The Fully Qualified Domain Name (FQDN) of the virtual machine
                        // m_strNetwordAddIPv4 = NetworkAddressIPv4
                        //   This value is of the form: x:y:z:x:y;1:2:3:4;5:6:7:8: where x:y:z:x:y is the link-local IP address and 
                        //   1:2:3:4;5:6:7:8 is the DNS server IP address.
                        //   (The link-local address is an IP address in the 169.254.x.y range that is generated by using the integration 
                        //   services component's first network adapter's MAC address as the seed.)
                        // m_strNetAddIPv6 = NetworkAddressIPv6
                        // m_strOsVersion = OSVersion
                        //   Guest operating system version
                        foreach (string str in strings)
                        {
                            try
                            {
                                XmlReaderSettings settings = new XmlReaderSettings();
                                settings.DtdProcessing = DtdProcessing.Prohibit;
                                settings.XmlResolver = null;
                                XPathDocument doc;
                                using (XmlReader reader = XmlReader.Create(new StringReader(str), settings))
                                {
                                    doc = new XPathDocument(reader);
                                }
                                XPathNavigator node = doc.CreateNavigator();
                                node = node.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'OSName']");
                                try
                                {
                                    if (null != node)
                                    {
                                        node = node.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                        if (null != node)
                                            pExtInfo.strGuestOsName = node.Value;
                                    }
                                }
                                catch (Exception) { }
                                try
                                {
                                    node = doc.CreateNavigator();
                                    node = node.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'FullyQualifiedDomainName']");
                                    if (null != node)
                                    {
                                        node = node.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                        if (null != node)
                                            pExtInfo.strFullyQualifiedDomainName = node.Value;
                                    }
                                }
                                catch (Exception) { }
                                try
                                {
                                    node = doc.CreateNavigator();
                                    node = node.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'NetworkAddressIPv4']");
                                    if (null != node)
                                    {
                                        node = node.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                        if (null != node)
                                        {
                                            string strNetAdd = node.Value;
                                            List<String> listBuff = strNetAdd.Split(';').ToList<string>();
                                            if (listBuff.Count > 1)
                                                pExtInfo.strNetworkAddressIPv4 = listBuff[0];
                                            else
                                            {
                                                if (strNetAdd.Length <= 15)
                                                    pExtInfo.strNetworkAddressIPv4 = strNetAdd;
                                            }
                                        }
                                    }
                                }
                                catch (Exception) { }
                                try
                                {
                                    node = doc.CreateNavigator();
                                    node = node.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'NetworkAddressIPv6']");
                                    if (null != node)
                                    {
                                        node = node.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                        if (null != node)
                                        {
                                            string strNetAdd = node.Value;
                                            List<String> listBuff = strNetAdd.Split(';').ToList<string>();
                                            if (listBuff.Count > 1)
                                                pExtInfo.strNetworkAddressIPv6 = listBuff[0];
                                            else
                                            {
                                                if (strNetAdd.Length <= 45)
                                                    pExtInfo.strNetworkAddressIPv6 = strNetAdd;
                                            }
                                        }
                                    }
                                }
                                catch (Exception) { }
                                try
                                {
                                    node = doc.CreateNavigator();
                                    node = node.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'OSVersion']");
                                    if (null != node)
                                    {
                                        node = node.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()");
                                        if (null != node)
                                            pExtInfo.strGuestOSVersion = node.Value;
                                    }
                                }
                                catch (Exception) { }
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteLogLine("Failed to get GuestIntrinsicExchangeItems " + ex.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLogLine("GetVmInformation Exception:" + ex.ToString());
            }

            // ＶＭのＦＱＤＮ名（ＶＭ識別名）、ＯＳバージョン、ＯＳ名（Windows概は未取得のため単に「Windows」という文字列だけが取得されていた）
            // IP 第１・第２設定情報
#if TRYALL
            {
                ManagementObject systemSettings = null;
                ManagementObjectCollection collExtInfo;

                try
                {
                    systemSettings = null;
                    systemSettings = Utility.GetVirtualMachineSettings(computer);
                    collExtInfo = systemSettings.GetRelated("Msvm_MemorySettingData");
                    foreach (ManagementObject o in collExtInfo)
                    {
                        pExtInfo.strMemDynamicMemoryEnabled = o["DynamicMemoryEnabled"].ToString();
                        pExtInfo.strMemTargetMemoryBuffer = o["TargetMemoryBuffer"].ToString();

                        pExtInfo.strMemVirtualQuantity = o["VirtualQuantity"].ToString();
                        pExtInfo.strMemWeight = o["Weight"].ToString();
                        pExtInfo.strMemLimit = o["Limit"].ToString();
                        break;
                    }

                    collExtInfo = systemSettings.GetRelated("Msvm_ProcessorSettingData");
                    foreach (ManagementObject o in collExtInfo)
                    {
                        pExtInfo.strCpuVirtualQuantity = o["VirtualQuantity"].ToString();
                        pExtInfo.strCpuLimit = o["Limit"].ToString();
                        pExtInfo.strCpuReservation = o["Reservation"].ToString();
                        break;
                    }

                }
                catch (Exception ex)
                {
                    Logger.WriteLogLine("GetVmInformation Exception:" + ex.ToString());
                }
            }
#endif
            Logger.WriteLogLine("End HypervOperations::" + METHOD_NAME);
            return nResult;
        }
#endregion
    }
}
