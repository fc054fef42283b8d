namespace HikariDenwa.Core.Theme;

/// <summary>
/// 画面に置く状態灯の色を、ソフトに依らずここで渡すための言葉。
/// 灯の色を決めているのは灯の部品だけで、各画面は今どういう状態かを渡すだけ。
/// </summary>
public enum StatusState
{
    /// <summary>止まっている。まだ何もしていない。</summary>
    Idle,

    /// <summary>呼び出し中（発信中・相手を探している）。</summary>
    Ringing,

    /// <summary>通話中・待受中・治療中。</summary>
    Talking,

    /// <summary>問題なく動いている。</summary>
    Ok,

    /// <summary>気にはなるが動いている（取り残しが見つかった など）。</summary>
    Warn,

    /// <summary>動作に支障が出る。</summary>
    Error,

    /// <summary>参考情報。ふだん目立たせない。</summary>
    Info,
}
