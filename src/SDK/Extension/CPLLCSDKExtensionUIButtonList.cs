using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The tile side of a list: per button ButtonN.Text, ButtonN.Visible (1 or 0) and a ButtonN.Press
    /// command, N counted from first; list-level ListF.Title, ListF.Cover, ListF.CloseIcon and
    /// ListF.Available, F being first.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList : IDisposable
    {
        ///////////////////////////////////////////////////////////////////////
        // Fields                                                            //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Told of each press with the button's index.
        /// </summary>
        public Action<int> onPress;
        protected readonly ICPLLCOwner owner;
        protected readonly string[] texts;
        protected readonly string[] values;
        protected readonly bool[] visible;
        private readonly string coverType;
        private readonly int first;
        private readonly string item;
        private readonly HashSet<string> published = new HashSet<string>();

        ///////////////////////////////////////////////////////////////////////
        // Constructor                                                       //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Publishes a press command per button; every button starts hidden.
        /// </summary>
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int first, string item, int number)
        {
            this.owner = owner;
            this.coverType = coverType;
            this.first = first;
            this.item = item;
            texts = new string[number];
            values = new string[number];
            visible = new bool[number];

            for (var i = 0; i < number; i++)
            {
                var n = i;
                texts[i] = values[i] = String.Empty;
                owner.Entity.Commands[key(i, "Press")] = () => press(n);
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // Methods                                                           //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Button i shows texts[i] and carries values[i]; buttons past the items hide.
        /// </summary>
        public void setItems(IList<string> texts, IList<string> values)
        {
            for (var i = 0; i < visible.Length; i++)
            {
                visible[i] = i < texts.Count;
                this.texts[i] = visible[i] ? texts[i] : String.Empty;
                this.values[i] = visible[i] ? values[i] : String.Empty;
            }
        }

        /// <summary>
        /// Button index was pressed.
        /// </summary>
        public virtual void press(int index)
        {
            onPress?.Invoke(index);
        }

        /// <summary>
        /// Publishes the list-level properties and every button.
        /// </summary>
        public void updateUIInitialize(bool available)
        {
            set($"List{first}.Title", owner.Settings.uiTitle ?? item);
            set($"List{first}.Cover", coverType);
            set($"List{first}.CloseIcon", owner.Settings.iconClose);
            updateUI(available);
        }

        /// <summary>
        /// Publishes every button and whether the device is available.
        /// </summary>
        public void updateUI(bool available)
        {
            set($"List{first}.Available", available ? 1 : 0);

            for (var i = 0; i < visible.Length; i++)
            {
                updateButton(i);
            }
        }

        /// <summary>
        /// Publishes button i.
        /// </summary>
        protected virtual void updateButton(int i)
        {
            set(key(i, "Text"), texts[i]);
            set(key(i, "Visible"), visible[i] ? 1 : 0);
        }

        /// <summary>
        /// Key of button i's property or command.
        /// </summary>
        protected string key(int i, string what)
        {
            return $"Button{first + i}.{what}";
        }

        /// <summary>
        /// Publishes a UI property, unless the owner removed them.
        /// </summary>
        protected void set(string key, DriverEntityValue value)
        {
            if (owner.isPropertiesUIRemoved)
            {
                return;
            }

            owner.Entity.Properties[key] = value;

            lock (published)
            {
                published.Add(key);
            }
        }

        /// <summary>
        /// Takes back every property and command this list published.
        /// </summary>
        public void Dispose()
        {
            lock (published)
            {
                foreach (var k in published)
                {
                    owner.Entity.Properties.TryRemove(k, out _);
                }
            }

            for (var i = 0; i < visible.Length; i++)
            {
                owner.Entity.Commands.TryRemove(key(i, "Press"), out _);
            }
        }
    }
}
