/*
 * Offers a static request-error report method whose body returns at once.
 */
using UnityEngine;
using LitJson;

namespace SmartHTTP {
    public class ErrorReporter {
        public static void SendReport(string rUrl, string rMethod, string rException, string rBody, int type = 1) {
            return;
        }
    }
}
