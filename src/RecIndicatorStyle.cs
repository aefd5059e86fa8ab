namespace PelsaTo.App
{
    /// <summary>
    /// 録画中インジケーターの表示スタイル（色・不透明度・倍率・表示位置）。
    /// </summary>
    public readonly record struct RecIndicatorStyle(string Color, double Opacity, double Scale, string Position);
}
