-- 本站数据库：MariaDB 以 sql-mode=MSSQL 启动，写法同 T-SQL
CREATE DATABASE IF NOT EXISTS bralaria;
CREATE USER IF NOT EXISTS bralaria@localhost IDENTIFIED BY 'bralaria';
GRANT ALL ON bralaria.* TO bralaria@localhost;
USE bralaria;

-- 会员；网站也是一条记录：网站ID即站长的会员ID
CREATE TABLE IF NOT EXISTS [user] (
  userid bigint AUTO_INCREMENT PRIMARY KEY,
  siteid bigint,
  username varchar(50),
  nickname varchar(50),
  password varchar(50) NOT NULL DEFAULT '',
  managerlvl varchar(2),
  sex int,
  mobile varchar(50),
  email varchar(100),
  money bigint,
  lastloginip varchar(50),
  maxperpage_content int NOT NULL DEFAULT 10,
  remark varchar(500),
  headimg varchar(100),
  LockUser int NOT NULL DEFAULT 0,
  MailServerUserName varchar(50),
  sitename varchar(50),
  Version varchar(2000),
  MailServer varchar(2000) NOT NULL DEFAULT '',
  MailServerPassWord varchar(50),
  sid varchar(50)
);

-- typeid=0 为QQ；userid=0 为尚未绑定会员
CREATE TABLE IF NOT EXISTS wap_Oauth (id bigint AUTO_INCREMENT PRIMARY KEY, siteid bigint, userid bigint, OpenId varchar(64), typeid int);

CREATE TABLE IF NOT EXISTS wap2_mobile_UA (id bigint PRIMARY KEY, widthpx int);

CREATE TABLE IF NOT EXISTS wap_message (id bigint AUTO_INCREMENT PRIMARY KEY, siteid bigint, userid bigint, nickname varchar(50),
  title varchar(100), content varchar(2000), touserid bigint, issystem int);

-- 示例网站1000：Version 第52项=1 可绑定会员，第29项为新会员签名；MailServer 为欢迎信
INSERT IGNORE INTO [user] (userid, siteid, nickname, sitename, Version, MailServer, MailServerPassWord)
VALUES (1000, 1000, '站长', '示例网站', CONCAT(REPEAT('0|', 29), '新来的QQ会员', REPEAT('|0', 22), '|1'), '欢迎您用QQ登录本站！', '100');
