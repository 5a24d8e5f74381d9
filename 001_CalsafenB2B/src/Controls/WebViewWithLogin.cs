/*
 * Web view that opens on the site's base address and adds login handling. It has a DoLogin
 * delegate and a LoginResult method that turns an error message into LoginDone or LoginError.
 * Other methods point Source at the register, password, logout or guest pages.
 */
using Calsafen.B2B.Base;
using Calsafen.B2B.Features.Main;
using System;
using Calsafen.B2B.Resources;
using System.Text;
using System.Security.Cryptography;


namespace Calsafen.B2B.Controls
{
    public class WebViewWithLogin : WebViewBase
    {
        public Action<LoginMode, string, string> DoLogin;

        public event EventHandler BaseUrlLoaded;
        public event EventHandler<string> LoginError;
        public event EventHandler LoginDone;

        public WebViewWithLogin() : base()
        {
            Source = WebViewBase.BASE_URL;
        }

        public void LoginResult(string errorMessage)
        {
            // Null, empty or whitespace means success, and LoginDone is raised with null event
            // args.
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                LoginDone?.Invoke(this, null);
            }
            else
            {
                LoginError?.Invoke(this, errorMessage);
            }
        }

        public void OnBaseUrlLoaded()
        {
            BaseUrlLoaded?.Invoke(this, null);
        }

        public void GoRegister()
        {
            Source = WebViewBase.REGISTER_URL;
        }

        public void GoToGeneratePassword()
        {
            Source = WebViewBase.FORGOTTEN_PASSWORD_URL;
        }

        public void GoToLogout()
        {
            Source = WebViewBase.LOGOUT_URL;
        }

        public void GoNoCliente()
        {
            // The guest URL ends with the MD5 of the current UTC date, formatted as yyyyMMdd and
            // followed by a fixed suffix, so the link changes at each UTC midnight.
            Source = WebViewBase.NOCLIENTE_URL + CrearMd5(System.DateTime.Now.ToUniversalTime().ToString("yyyyMMdd")+"<GUEST_SALT>");
        }

        private string CrearMd5(string txt)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] palabrabytes;
                // ASCII encoding turns any non-ASCII character into '?' before hashing.
                palabrabytes = Encoding.ASCII.GetBytes(txt);

                //Generamos el hash
                byte[] hashBytes = md5.ComputeHash(palabrabytes);

                //Convertimos el hash a un string hexadecimal
                StringBuilder sbuilder = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // Writes two uppercase hex digits per byte, giving 32 characters for the
                    // 16-byte hash; a byte 0x0A becomes "0A".
                    sbuilder.Append(hashBytes[i].ToString("X2"));
                }

                return sbuilder.ToString();
            }
        }
    }
}
