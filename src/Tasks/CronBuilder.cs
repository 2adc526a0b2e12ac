namespace GTNExpertService.Tasks
{
    /// <summary>
    /// Вспомогательный класс, содержит методы построение CRON-строки
    ///<para>Формат Crone-строки</para>
    ///<para>Секунды  Минуты  Часы  День_месяца  Месяц  День_недели</para>
    ///<para>В качестве значения можно указывать число, интервал чисел или символ * </para>
    ///<para>* - любое значение</para>
    ///<para>*/x - кратно "x" </para>
    ///<para>Пример</para>
    ///<para>*/5 * * * * * - срабатывание каждые 5 секунд</para>
    ///<para>* */5 * * * * - срабатывание каждые 5 минут</para>
    ///<para>* * */5 * * * - срабатывание каждые 5 часов</para>
    ///<para>* * * */5 * * - срабатывание каждые 5 дней</para>
    ///<para>* * * * */5 * - срабатывание каждый 5 месяцев</para>
    /// </summary>
    public static class CronBuilder
    {
        /// <summary>
        /// Построить строку формата: количество секунд, входящих в интервал; минут; часов; любые дни месяца; любые месяцы и недели.
        /// Пример, SecondInterval(4), вернет строку "*/4 * * * * *", что означает каждые 4 секунды
        /// </summary>
        /// <param name="interval">интервал</param>
        /// <returns>строка формата CRON</returns>
        public static string SecondInterval(int interval)
        {
            return $"*/{interval} * * * * *";
        }

        /// <summary>
        /// Построить строку с интревалом минут
        /// </summary>
        /// <param name="interval">интервал в минутах</param>
        /// <returns>строка формата CRON</returns>
        public static string MinuteInterval(int interval)
        {
            return $"0 */{interval} * * * *";
        }

        /// <summary>
        /// Построить строку с интревалом в часах
        /// </summary>
        /// <param name="interval">интервал в часах</param>
        /// <returns>строка формата CRON</returns>
        public static string HourInterval(int interval)
        {
            return $"0 0 */{interval} * * *";
        }
    }
}
