/*
 * Callback receiving a single MetaSetting argument and returning nothing.
 */
namespace MetaUI
{
    public delegate void SettingChangedHandler(MetaSetting setting);
}
