/*
 * Changes the display driver's "Acceleration.Level" value in the registry and asks the native
 * VideoSupport.dll to apply it. It first follows the \Device\Video0 entry under
 * HKLM\HARDWARE\DEVICEMAP\VIDEO to the driver's own key. setAccelerationLevel writes the requested
 * level, triggers the native refresh, and then writes back the level that was there before.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VideoSetting
{
    public class VideoSettings
    {
        /// <summary>
        /// Holds the level most recently read by changeRegistry, or 0 after a failed lookup.
        /// </summary>
        private int systemValue = 0;

        [DllImport("VideoSupport.dll", EntryPoint = "refreshHardwareAcceleration")]
        private static extern int refreshHardwareAcceleration();

        public void setAccelerationLevel(int AccelerationLevel)
        {
            bool resultSet = changeRegistry(AccelerationLevel);

            //if registry setting sucessfull
            if (resultSet)
            {
                refreshHardwareAcceleration();
                // Writes back the level read by the first call; this second call also reads the
                // current value, so systemValue ends up holding the requested level.
                changeRegistry(systemValue);
            }
        }

        public void resetRegistry()
        {
            // tmp is needed because changeRegistry overwrites systemValue with the level it reads
            // before writing.
            int tmp = systemValue;
            changeRegistry(tmp);
            systemValue = tmp;
        }

        private bool changeRegistry(int AccelerationLevel)
        {
            RegistryKey key = null;
            bool fail = true;
            try
            {
                string value;
                //** This will change the registry settings for the driver being used.
                const string RegPath = @"HARDWARE\DEVICEMAP\VIDEO";

                key = Registry.LocalMachine.CreateSubKey(RegPath);
                value = (String)key.GetValue(@"\Device\Video0");
                key.Close();
                key = null;
                // Cuts the stored device path down to the part starting at "System", so it can be
                // opened relative to HKLM; if "System" is absent, IndexOf returns -1 and Substring
                // throws into the catch blocks.
                value = value.Substring(value.IndexOf("System"));
                key = Registry.LocalMachine.CreateSubKey(value);
                // Appending "" turns a missing value into an empty string, which int.Parse
                // rejects. systemValue then becomes 0, yet the key is already open, so the finally
                // block still writes the new level.
                systemValue = int.Parse(key.GetValue("Acceleration.Level") + "");
            }
            catch (SystemException e)
            {
                systemValue = 0;
                Console.Write(e.StackTrace);
            }
            catch (Exception e)
            {
                systemValue = 0;
                Console.Write(e.StackTrace);
            }
            finally
            {
                // key is null unless the driver key was opened, so a failed lookup writes nothing.
                if (key != null)
                {
                    key.SetValue("Acceleration.Level", AccelerationLevel + "", RegistryValueKind.DWord);
                    key.Close();
                    fail = false;
                }
            }
            // Returns true when the level was written into the driver key.
            return !fail;
        }
    }
}
