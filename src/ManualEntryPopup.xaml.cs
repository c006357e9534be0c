/*
 * Page where the user types a device address. Saving trims the text, rejects it if empty or not
 * matching the address pattern, closes the modal and then raises DeviceSaved with a manually added
 * device. The edit-mode constructor fills the entry from a model DeviceInfo before the user sees
 * it.
 */
using MauiApp1.Model;
using System.Text.RegularExpressions;

namespace MauiApp1;

public partial class ManualEntryPopup : ContentPage
{
	public bool IsEditMode { get; private set; }
	private DeviceType EditDeviceType;
	private string Idstr = "";
	public event EventHandler<DeviceEventArgs> DeviceSaved;
	public ManualEntryPopup()
	{
		InitializeComponent();
	}
	public ManualEntryPopup(bool isEditMode,MauiApp1.Model.DeviceInfo deviceInfo=null)
	{
		InitializeComponent();
		IsEditMode = isEditMode;
		// The entry is prefilled only when edit mode is on and a device is given; otherwise it
		// starts empty.
		if (isEditMode&&deviceInfo!=null) {
			DeviceIPEntry.Text = deviceInfo.CustomUrl;
			Idstr = deviceInfo.Id;
			EditDeviceType = deviceInfo.addType;
		}
    }

	// 保存按钮点击事件处理方法
	private async void OnSaveButtonClicked(object sender, EventArgs e)
	{
		// Empty or null text fails the whitespace check below, so the regex never sees null.
		string ipAddress = DeviceIPEntry.Text?.Trim();

		// 验证IP地址是否为空
		if (string.IsNullOrWhiteSpace(ipAddress))
		{
			DisplayAlert(MauiApp1.Resources.Strings.Resources.IpAddressCannotBeEmpty, MauiApp1.Resources.Strings.Resources.IpAddressCannotBeEmpty, "OK");
			return;
		}

		// 验证IP地址格式
		if (!IsValidIPAddress(ipAddress))
		{
			DisplayAlert(MauiApp1.Resources.Strings.Resources.InvalidIpAddressFormat, MauiApp1.Resources.Strings.Resources.InvalidIpAddressFormat, "OK");
			return;
		}
		// The trimmed value that was validated is sent; edit data is not carried over.
		DeviceEventArgs.DeviceInfo deviceInfo = new DeviceEventArgs.DeviceInfo()
		{
			CustomURL = ipAddress,
			deviceType = DeviceType.ManuallyAdded
		};
		// 导航回上一页
		await Navigation.PopModalAsync();
		// Listeners run once the page has popped, after the page below has appeared again.
		DeviceSaved?.Invoke(this, new DeviceEventArgs(deviceInfo));
	}

	// 取消按钮点击事件处理方法
	private void OnCancelButtonClicked(object sender, EventArgs e)
	{
		// 导航回上一页
		Navigation.PopModalAsync();
	}

	// IP地址验证逻辑
	private static readonly Regex IpAddressRegex = new Regex(@"^(?:http://|https://)?(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9]?[0-9])\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9]?[0-9])$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	private static bool IsValidIPAddress(string ipAddress)
	{
		return IpAddressRegex.IsMatch(ipAddress);
	}
}
