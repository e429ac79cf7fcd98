/*
 * Holds a flag and an address, exposed as webConfigurable; both setters store any value unchecked.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    [SOLNOTECApi("webConfigurable")]
    public class SOLNOTECWebConfigurable
    {
        /// <summary>
        /// Starts true while url_ starts empty, so a new instance reports a page with no address
        /// until url is set.
        /// </summary>
        private bool hasUrl_ = true;
        private String url_ = String.Empty;

        public SOLNOTECWebConfigurable()
        {
        }

        public bool hasUrl
        {
            get { return hasUrl_; }
            set { hasUrl_ = value; }
        }

        public String url
        {
            get { return url_; }
            set { url_ = value; }
        }
    }
}
