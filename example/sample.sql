-- Lines, units sold and top price by region, from the sample sales read on standard input.
STREAM sales FROM STDIN FORMAT CSV HEADER (region TEXT, product TEXT, units INTEGER, price REAL);
DECLARE @title TEXT = 'Sales by region';
PRINT @title;
SELECT region, COUNT(*) AS lines, SUM(units) AS sold, MAX(price) AS top_price
FROM sales WHERE units > 0 GROUP BY region ORDER BY sold DESC;
