namespace FCAT.ECAT
{
	public class FOE
	{
		/// <summary>
		/// Codes run upward from 0x8000 in declaration order, so inserting a member shifts every
		/// code after it.
		/// </summary>
		enum FoeErr {
			NotDefine = 0x8000,
			NotFound,			//ファイル未検出
			AccessDenied,		//アクセス不可
			DiskFull,			//ディスクが満杯
			Illegal,			//不正な命令
			PacketWrongNo,		//正しいパケットではない
			AldyExist,			//既に存在するファイル名
			NoUser,				//ユーザ未定義
			BootstrapOnly,		//ブートストラップ専用
			NotBootstrap,		//ブートストラップ不可
			NoRights,			//アクセス権がない
			ProgramError		//プログラム実行エラー
		}
	}
}
