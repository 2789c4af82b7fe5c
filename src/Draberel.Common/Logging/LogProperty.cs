/*
 * Two ILogProperty implementations that supply a named value for log entries: one reads an
 * environment variable and the other holds a fixed object. Both reject a null or empty name with
 * ArgumentNullException.
 */
using System;

namespace Draberel.Common.Logging
{
    public class LogPropertyEnvVariable : ILogProperty
    {
        private readonly string _propertyName;
        private readonly bool _continuousEvaluation;
        private readonly string _variableName;
        private readonly string _environmentVariableValue;

        public string Name => _propertyName;

        public object Value
        {
            get
            {
                // With continuous evaluation off, the value read once in the constructor is
                // returned and later changes to the variable are not seen; with it on, each read
                // queries the environment and gives null if the variable is unset.
                if (!_continuousEvaluation)
                    return _environmentVariableValue;

                return Environment.GetEnvironmentVariable(_variableName);
            }
        }

        public LogPropertyEnvVariable(string propertyName, string variableName, bool continuousEvaluation = false)
        {
            if (string.IsNullOrEmpty(propertyName))
                throw new ArgumentNullException(nameof(propertyName));

            this._propertyName = propertyName;
            this._variableName = variableName;
            this._continuousEvaluation = continuousEvaluation;

            if (!continuousEvaluation)
                _environmentVariableValue = Environment.GetEnvironmentVariable(variableName);
        }

    }

    public class LogPropertyStatic : ILogProperty
    {
        public string Name
        {
            get;
            private set;
        }

        public object Value
        {
            get;
            private set;
        }

        public LogPropertyStatic(string propertyName,object propertyValue)
        {
            if (string.IsNullOrEmpty(propertyName))
                throw new ArgumentNullException(nameof(propertyName));

            // Unlike the environment-variable property, a null value is refused here.
            if (propertyValue == null)
                throw new ArgumentNullException(nameof(propertyValue));

            this.Name = propertyName;
            this.Value = propertyValue;
        }


    }
}
