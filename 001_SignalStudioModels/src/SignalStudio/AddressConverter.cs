/*
 * Supplies a property-grid dropdown of instrument addresses found by VISA discovery, while still
 * letting the user type any text because the list is not exclusive. The discovered list and the
 * time it was found are kept in two fields and reused for two seconds. If discovery throws, the
 * last good list is returned; if there is none yet, the base converter's values are returned.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms.Design;

namespace SignalStudio
{
    public class AddressConverter : StringConverter
    {
        // 减少访问仪器的频繁度。
        private const int intervalSeconds = 2;
        private DateTime lastAccessTime;
        private StandardValuesCollection lastCollection;

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return false;
        }

        // 为了上传速度，如果距离上次访问仪器时间过短，返回上一次的值。
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // If no ApplicationBase ancestor is found for the edited model, discovery is skipped.
            var service = context.Model<InstrumentModel>().Ancestor<ApplicationBase>();
            if (service == null)
            {
                return base.GetStandardValues(context);
            }

            var span = DateTime.Now - lastAccessTime;
            // The first call always discovers because lastCollection is null. Calls 1.5 s after a
            // successful discovery reuse the cached list; calls 2.5 s after it discover again.
            if ((lastCollection == null) || (span.TotalSeconds > intervalSeconds))
            {
                try
                {
                    var addresses = Visa.VisaServices.Discover("?*INSTR");
                    // The timestamp is set only after Discover returns, so a failed discovery is
                    // retried on the next call.
                    lastAccessTime = DateTime.Now;
                    lastCollection = new StandardValuesCollection(addresses);
                }
                catch
                {
                }
            }
            if (lastCollection != null)
            {
                return lastCollection;
            }

            return base.GetStandardValues(context);
        }
    }
}
