// Stand-in for UnityEngine's AndroidJavaObject and AndroidJavaClass, the bridge to the phone's Java: there is no
// phone here, so each call prints the Java class, the member and the arguments. A call that returns a Java
// object returns a stand-in named after the call; one that returns a string returns the call's qualified name.
using System;

namespace UnityEngine
{
    public class AndroidJavaObject
    {
        readonly string javaName;

        public AndroidJavaObject(string className, params object[] args) : this(className, false) => Print("new", args);

        protected AndroidJavaObject(string javaName, bool quiet)
        {
            this.javaName = javaName;
        }

        public void Call(string methodName, params object[] args) => Print(methodName, args);

        public T Call<T>(string methodName, params object[] args) => Result<T>(methodName, args);

        public T CallStatic<T>(string methodName, params object[] args) => Result<T>(methodName, args);

        public T GetStatic<T>(string fieldName) => Result<T>(fieldName, null);

        T Result<T>(string member, object[] args)
        {
            Print(member, args);
            string qualified = javaName + "." + member;
            return (T)(typeof(T) == typeof(string) ? qualified : (object)new AndroidJavaObject(qualified, true));
        }

        protected void Print(string member, object[] args) =>
            Console.WriteLine("Android: " + javaName + "." + member + (args == null ? "" : "(" + string.Join(", ", args) + ")"));

        public override string ToString() => javaName;
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className, true) => Print("class", null);
    }
}
