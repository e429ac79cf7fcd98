/*
 * Supplies an interlocked list extension as this button list's underlying list, then exposes that
 * list's current choice and lets the caller set its mode.
 */
namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number)
        {
        }

        protected override SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"以自定义多按钮接口扩展类型【{this.GetType().Name}】初始化数量为【{number}】项目名【{item}】的交错互锁小型列表按钮控制器。");
            return new Extension.CPLLCSDKExtensionUIListInterlock(this, this.owner.coverType, 100, item, number);
        }

        /// <summary>
        /// Returns an empty string when _list is null or not an interlocked list, so callers never
        /// receive null.
        /// </summary>
        public string Current => (this._list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        /// <summary>
        /// Forwards the mode to the interlocked list; if _list is null or another type, only the
        /// log message is written.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke($"多按钮扩展【{this.GetType().Name}】模式设定为【{mode}");
            (this._list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }

    }
}
