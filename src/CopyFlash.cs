using System;

//  Подтверждение на кнопке «Копировать»: «✓ Скопировано» на две секунды и назад.
//  Таймеров не заводим: надпись выбирается по времени последнего клика.
internal class CopyFlash
{
    DateTime at = DateTime.MinValue;
    public void Hit(DateTime utc) { at = utc; }             //  последний клик
    /// <summary>
    /// MinValue means never clicked. A click later than utc (clock moved back) shows the plain
    /// label.
    /// </summary>
    public bool Copied(DateTime utc) { return at != DateTime.MinValue && utc >= at && (utc - at).TotalSeconds < 2; }
    public string Label(DateTime utc) { return L.T(Copied(utc) ? "copy_done" : "copy"); }
    public void Reset() { at = DateTime.MinValue; }
}
