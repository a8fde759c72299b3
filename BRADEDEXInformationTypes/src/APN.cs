using System;

namespace BRADEDEX.InformationTypes {
    /// <summary>
    /// Represents a 3GPP Access Point Name (APN) and methods to interact with it.
    /// </summary>
    public class APN {
        public enum AuthenticationTypeEnum { NONE, PAP, CHAP, MSCHAP, MSCHAP_V2, EAP, ANY };

        /// <summary>
        /// These are display texts and also the parsing keys, so each must stay distinct even when
        /// upper-cased.
        /// </summary>
        private const string s_authNone = "None", s_authPAP = "PAP", s_authCHAP = "CHAP", s_authMSCHAP = "MSCHAP", s_authMSCHAP_V2 = "MSCHAP V2", s_authEAP = "EAP", s_authANY = "Any";

        /// <summary>
        /// Initializes a new instance of the <see cref="APN"/> class.
        /// </summary>
        /// <param name="Name">The APN.</param>
        /// <param name="User">The auth user.</param>
        /// <param name="Password">The auth password.</param>
        /// <param name="PLMN">The PLMN.</param>
        /// <param name="AuthenticationType">Type of the authentication.</param>
        public APN(string Name, string User = "", string Password = "", string PLMN = "",
            AuthenticationTypeEnum AuthenticationType = AuthenticationTypeEnum.NONE) {
            // Arguments are stored as given without checks, and the readonly fields are set only
            // here.
            this.Name = Name;
            this.User = User;
            this.Password = Password;
            this.PLMN = PLMN;
            this.AuthenticationType = AuthenticationType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="APN"/> class.
        /// </summary>
        /// <param name="Name">The APN.</param>
        /// <param name="User">The auth user.</param>
        /// <param name="Password">The auth password.</param>
        /// <param name="PLMN">The PLMN.</param>
        /// <param name="AuthenticationType">Type of the authentication.</param>
        public APN(string Name, string User, string Password, string PLMN,
            string AuthenticationType)
            : this(Name, User, Password, PLMN, StringToAuthenticationType(AuthenticationType)) {
        }

        /// <summary>
        /// The APN.
        /// </summary>
        public readonly string Name;
        /// <summary>
        /// The authentication user.
        /// </summary>
        public readonly string User;
        /// <summary>
        /// The authentication password.
        /// </summary>
        public readonly string Password;
        /// <summary>
        /// The PLMN.
        /// </summary>
        public readonly string PLMN;
        /// <summary>
        /// The type of authentication.
        /// </summary>
        public readonly AuthenticationTypeEnum AuthenticationType;

        /// <summary>
        /// Converts an <see cref="AuthenticationTypeEnum"/> to a <see cref="string"/>.
        /// </summary>
        /// <param name="auth">The authentication type to convert.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentOutOfRangeException">auth</exception>
        public static string AuthenticationTypeToString(AuthenticationTypeEnum auth) {
            string ret = string.Empty;

            switch (auth) {
                case AuthenticationTypeEnum.NONE:
                    ret = s_authNone;
                    break;
                case AuthenticationTypeEnum.PAP:
                    ret = s_authPAP;
                    break;
                case AuthenticationTypeEnum.CHAP:
                    ret = s_authCHAP;
                    break;
                case AuthenticationTypeEnum.MSCHAP:
                    ret = s_authMSCHAP;
                    break;
                case AuthenticationTypeEnum.MSCHAP_V2:
                    ret = s_authMSCHAP_V2;
                    break;
                case AuthenticationTypeEnum.EAP:
                    ret = s_authEAP;
                    break;
                case AuthenticationTypeEnum.ANY:
                    ret = s_authANY;
                    break;
                default:
                    // This is reached only by values cast from integers outside the enum, such as
                    // (AuthenticationTypeEnum)7.
                    throw new ArgumentOutOfRangeException("auth");
            }
            return ret;
        }

        /// <summary>
        /// Converts strings to a <see cref="AuthenticationTypeEnum"/>.
        /// </summary>
        /// <param name="auth">The authentication type to convert.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentOutOfRangeException">auth</exception>
        public static AuthenticationTypeEnum StringToAuthenticationType(string auth) {
            // Matching ignores case and uses the display text, not the enum names, so "mschap v2"
            // gives MSCHAP_V2 but "MSCHAP_V2" throws. A null auth fails at ToUpper before any
            // match is tried.
            foreach (AuthenticationTypeEnum item in Enum.GetValues(typeof(AuthenticationTypeEnum)))
                if (auth.ToUpper() == AuthenticationTypeToString(item).ToUpper())
                    return item;
            throw new ArgumentOutOfRangeException("auth");
        }

        /// <summary>
        /// Determines whether the specified object is equal to this instance.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>
        ///   <c>true</c> if the specified object is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj) {
            return this == obj as APN;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode() {
            return HashCode.Combine(Name, PLMN, User, Password, AuthenticationType);
        }

        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>
        /// The result of the operator.
        /// </returns>
        public static bool operator ==(APN a, APN b) {
            // This also makes two null references equal.
            if (object.ReferenceEquals(a, b))
                return true;
            // The casts to object keep these null checks from calling this operator again, which
            // would recurse without end.
            if (((object)a == null) || ((object)b == null))
                return false;
            // All five settings must match. Strings compare ordinally and with case, so "internet"
            // and "Internet" are different access points.
            return a.Name == b.Name &&
                   a.PLMN == b.PLMN &&
                   a.User == b.User &&
                   a.Password == b.Password &&
                   a.AuthenticationType == b.AuthenticationType;
        }

        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <param name="a">a.</param>
        /// <param name="b">The b.</param>
        /// <returns>
        /// The result of the operator.
        /// </returns>
        public static bool operator !=(APN a, APN b) {
            // Defined as the negation of == so null handling stays the same.
            return !(a == b);
        }
    }
}
